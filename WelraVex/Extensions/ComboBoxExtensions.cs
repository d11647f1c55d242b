/*
 * Rebinds a combo box to its presets sorted by name, headed by a default entry and the current
 * text. After closing, it shows the selected entry's argument text.
 */
using System.Linq;
using System.Windows.Forms;

namespace WelraVex.Extensions;

internal static class ComboBoxExtensions
{
    public static void ComboBoxDropDownHandler<T>(this ComboBox cmb, System.Collections.Generic.IList<T> presets, string defaultValue) where T : IPreset, new()
    {
        var oldText = cmb.Text;
        cmb.DisplayMember = nameof(IPreset.Name);
        cmb.ValueMember = nameof(IPreset.Args);
        var data = presets.OrderBy(x => x.Name).ToList();
        data.Insert(0, new T { Name = defaultValue, Args = defaultValue });
        // The current text is added only when no entry's Args already equals it, so the First call
        // below always finds a match.
        if (!data.Any(x => x.Args == oldText)) data.Insert(0, new T { Name = oldText, Args = oldText });
        cmb.DataSource = data;
        cmb.SelectedItem = data.First(x => x.Args == oldText);
    }
    public static void ComboBoxDropDownClosedHandler(this ComboBox cmb)
    {
        var backupItem = cmb.SelectedItem;
        cmb.DisplayMember = nameof(TextPreset.Args);
        cmb.SelectedItem = backupItem;
    }
}
