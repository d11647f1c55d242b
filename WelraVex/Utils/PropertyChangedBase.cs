using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace WelraVex.Utils
{
    /// <summary>
    /// Base of the form models: change notification, plus two-way bindings between a model
    /// property (given as () => model.Property) and controls that plain data binding can't serve.
    /// </summary>
    [TypeDescriptionProvider(typeof(ChangedEventsProvider))]
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stores the value if it differs, then raises PropertyChanged for the calling property and
        /// for each name in alsoNotify, and finally calls onChanged with the new value. Returns
        /// false, doing nothing, when the value is unchanged.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, string[] alsoNotify = null, Action<T> onChanged = null, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            foreach (var name in alsoNotify ?? new string[0])
                OnPropertyChanged(name);
            onChanged?.Invoke(value);
            return true;
        }

        protected bool SetField<T>(ref T field, T value, Action<T> onChanged, [CallerMemberName] string propertyName = null) =>
            SetField(ref field, value, null, onChanged, propertyName);

        protected bool SetField<T>(ref T field, T value, string alsoNotify, string alsoNotify2 = null, string alsoNotify3 = null, string alsoNotify4 = null, [CallerMemberName] string propertyName = null) =>
            SetField(ref field, value, new[] { alsoNotify, alsoNotify2, alsoNotify3, alsoNotify4 }.Where(x => x != null).ToArray(), null, propertyName);

        #region Bindings

        /// <summary>
        /// The property an expression like () => model.Name reads, and a setter for it on this model.
        /// </summary>
        private (string Name, Func<T> Get, Action<T> Set) Describe<T>(Expression<Func<T>> property)
        {
            var member = (property.Body as MemberExpression)?.Member as PropertyInfo ?? throw new ArgumentException("Expected a property access", nameof(property));
            return (member.Name, property.Compile(), value => member.SetValue(this, value, null));
        }

        /// <summary>
        /// Runs update now and again whenever the named property changes, on the control's thread.
        /// </summary>
        private void WhenChanged(Control control, string propertyName, Action update)
        {
            update();
            PropertyChanged += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.PropertyName) && e.PropertyName != propertyName) return;
                if (control.InvokeRequired)
                    control.BeginInvoke(update);
                else
                    update();
            };
        }

        /// <summary>
        /// Fills the combo box from items and keeps its choice and the property in step. Typed text
        /// becomes the value itself for strings, or newItemFactory(text) for other types. The callers
        /// pass no dataMember.
        /// </summary>
        public void BindComboBox<T>(ComboBox cmb, Expression<Func<T>> property, BindingList<T> items, string displayMember = null, string valueMember = null, string dataMember = null, Func<string, T> newItemFactory = null)
        {
            var (name, get, set) = Describe(property);
            cmb.DisplayMember = displayMember ?? "";
            cmb.ValueMember = valueMember ?? "";
            cmb.DataSource = items;

            var updating = false;
            WhenChanged(cmb, name, () =>
            {
                if (updating) return;
                updating = true;
                try
                {
                    var value = get();
                    if (value == null)
                    {
                        cmb.SelectedIndex = -1;
                        cmb.Text = "";
                    }
                    else if (cmb.Items.Contains(value))
                        cmb.SelectedItem = value;
                    else
                        cmb.Text = cmb.GetItemText(value);
                }
                finally
                {
                    updating = false;
                }
            });

            void ViewToModel(object sender, EventArgs e)
            {
                if (updating) return;
                T value;
                // The combo box's own list may be replaced (see ComboBoxDropDownHandler), so the
                // chosen item is taken from the box, not from items.
                if (cmb.SelectedItem is T selected && cmb.GetItemText(selected) == cmb.Text)
                    value = selected;
                else if (typeof(T) == typeof(string))
                    value = (T)(object)cmb.Text;
                else if (newItemFactory != null)
                    value = newItemFactory(cmb.Text);
                else
                    return;
                if (EqualityComparer<T>.Default.Equals(value, get())) return;
                updating = true;
                try
                {
                    set(value);
                }
                finally
                {
                    updating = false;
                }
            }
            cmb.SelectedIndexChanged += ViewToModel;
            cmb.TextChanged += ViewToModel;
        }

        /// <summary>
        /// The radio button is checked while the property equals value; checking it sets the
        /// property to value.
        /// </summary>
        public void BindRadioButtonToModel<T>(RadioButton rdo, string propertyName, Expression<Func<T>> property, T value)
        {
            var (_, get, set) = Describe(property);
            WhenChanged(rdo, propertyName, () => rdo.Checked = EqualityComparer<T>.Default.Equals(get(), value));
            rdo.CheckedChanged += (sender, e) =>
            {
                if (rdo.Checked && !EqualityComparer<T>.Default.Equals(get(), value))
                    set(value);
            };
        }

        public void BindVisibleToModel<T>(Control c, Expression<Func<T>> property, T visibleWhen)
        {
            var (name, get, _) = Describe(property);
            WhenChanged(c, name, () => c.Visible = EqualityComparer<T>.Default.Equals(get(), visibleWhen));
        }

        public void BindEnabledToModel(Control c, Expression<Func<bool>> property, bool enabledWhen)
        {
            var (name, get, _) = Describe(property);
            WhenChanged(c, name, () => c.Enabled = get() == enabledWhen);
        }

        /// <summary>
        /// Adds a checkable row whose check mark follows the property both ways. A model that
        /// refuses the change raises PropertyChanged, which puts the old check state back.
        /// </summary>
        public void AddBoundListViewItem(ListView lv, string text, Expression<Func<bool>> property, string tooltip)
        {
            var (name, get, set) = Describe(property);
            var item = new ListViewItem(text) { ToolTipText = tooltip };
            lv.ShowItemToolTips = true;
            lv.Items.Add(item);
            WhenChanged(lv, name, () =>
            {
                if (item.Checked != get()) item.Checked = get();
            });
            lv.ItemChecked += (sender, e) =>
            {
                if (e.Item == item && item.Checked != get())
                {
                    set(item.Checked);
                    if (item.Checked != get()) item.Checked = get();
                }
            };
        }

        #endregion
    }
    /// <summary>
    /// Gives each property of a model a "&lt;Property&gt;Changed" event raised by PropertyChanged. Mono's
    /// WinForms Binding looks only for such events (through TypeDescriptor) to update a control from its
    /// model; .NET's also listens to INotifyPropertyChanged, so there the events are simply unused.
    /// As in .NET, where a bound property's change refreshes every binding of the model, each event is
    /// raised for a change of any property, so values derived from others (e.g. a caption) follow.
    /// </summary>
    internal class ChangedEventsProvider : TypeDescriptionProvider
    {
        public ChangedEventsProvider() : base(TypeDescriptor.GetProvider(typeof(object))) { }

        public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance) => new Descriptor(base.GetTypeDescriptor(objectType, instance));

        private class Descriptor : CustomTypeDescriptor
        {
            public Descriptor(ICustomTypeDescriptor parent) : base(parent) { }
            public override EventDescriptorCollection GetEvents() => WithChangedEvents(base.GetEvents());
            public override EventDescriptorCollection GetEvents(Attribute[] attributes) => WithChangedEvents(base.GetEvents(attributes));

            private EventDescriptorCollection WithChangedEvents(EventDescriptorCollection events) =>
                new(events.Cast<EventDescriptor>().Concat(GetProperties().Cast<PropertyDescriptor>().Select(p => new ChangedEvent(p.Name))).ToArray(), true);
        }

        private class ChangedEvent : EventDescriptor
        {
            private static readonly ConditionalWeakTable<Delegate, Dictionary<string, PropertyChangedEventHandler>> Handlers = new();
            private readonly string _property;

            public ChangedEvent(string property) : base(property + "Changed", null) => _property = property;
            public override Type ComponentType => typeof(PropertyChangedBase);
            public override Type EventType => typeof(EventHandler);
            public override bool IsMulticast => true;

            private PropertyChangedEventHandler HandlerFor(Delegate value)
            {
                var handlers = Handlers.GetOrCreateValue(value);
                lock (handlers)
                {
                    if (!handlers.TryGetValue(_property, out var handler))
                    {
                        handler = handlers[_property] = (s, e) => ((EventHandler)value)(s, EventArgs.Empty);
                    }
                    return handler;
                }
            }

            public override void AddEventHandler(object component, Delegate value) => ((INotifyPropertyChanged)component).PropertyChanged += HandlerFor(value);
            public override void RemoveEventHandler(object component, Delegate value) => ((INotifyPropertyChanged)component).PropertyChanged -= HandlerFor(value);
        }
    }
}
