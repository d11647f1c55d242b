using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

namespace WelraVex.Tests
{
	/// <summary>
	/// The UI thread the add-in expects (as SSMS's): one STA thread with a message loop, whose JoinableTaskContext
	/// ThreadHelper uses, with the add-in's settings loaded. Tests run their bodies on it, and answer the dialogs the code opens with <see cref="Answer{T}"/>.
	/// </summary>
	internal static class Ui
	{
		private static readonly Lazy<Form> Host = new(Start);
		private static readonly List<(Func<Form, bool> Match, Action<Form> Act)> Answers = new();

		private static Form Start()
		{
			var ready = new ManualResetEventSlim();
			Form form = null;
			var thread = new Thread(() =>
			{
				SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
				ThreadHelper.JoinableTaskContext = new JoinableTaskContext();
				// As at the add-in's start: settings loaded before anything reads them.
				Settings.Load();
				form = new Form { ShowInTaskbar = false, Opacity = 0 };
				var timer = new System.Windows.Forms.Timer { Interval = 50 };
				timer.Tick += (s, e) => AnswerOpenDialogs();
				timer.Start();
				form.Load += (s, e) => ready.Set();
				Application.Run(form);
			}) { IsBackground = true, Name = "UI" };
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			ready.Wait();
			return form;
		}

		/// <summary>Runs the body on the UI thread and waits for it, with a time limit.</summary>
		public static void Run(Func<Task> body, int timeoutSeconds = 120)
		{
			var done = new TaskCompletionSource<bool>();
			Host.Value.BeginInvoke(new Action(async () =>
			{
				try { await body(); done.SetResult(true); }
				catch (Exception ex) { done.SetException(ex); }
			}));
			if (!done.Task.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
				throw new TimeoutException("The UI body did not finish; open forms: " + string.Join(", ", OpenForms().Select(f => f.GetType().Name + " '" + f.Text + "'")));
		}

		public static void Run(Action body, int timeoutSeconds = 120) => Run(() => { body(); return Task.CompletedTask; }, timeoutSeconds);

		/// <summary>
		/// Whenever a form of type <typeparamref name="T"/> (matching the optional filter) is open, the action runs on it
		/// once, on the UI thread. Returns a handle that removes the answer.
		/// </summary>
		public static IDisposable Answer<T>(Action<T> act, Func<T, bool> match = null) where T : Form
		{
			var answer = ((Func<Form, bool>)(f => f is T t && (match == null || match(t))), (Action<Form>)(f => act((T)f)));
			lock (Answers) Answers.Add(answer);
			return new Removal(() => { lock (Answers) Answers.Remove(answer); });
		}

		/// <summary>Answers message boxes whose text contains <paramref name="textPart"/> by clicking the button named.</summary>
		public static IDisposable AnswerMessageBox(string textPart, string button, List<string> seen = null) =>
			Answer<Form>(f => { seen?.Add(AllText(f)); Click(f, button); }, f => f.GetType().Name == "MessageBoxForm" && AllText(f).Contains(textPart));

		/// <summary>Clicks the first button whose text (without '&amp;') is <paramref name="text"/>.</summary>
		public static void Click(Control root, string text) =>
			Controls<Button>(root).First(b => b.Text.Replace("&", "") == text).PerformClick();

		public static IEnumerable<T> Controls<T>(Control root) where T : Control =>
			root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(Controls<T>(c)));

		/// <summary>The form's text and its controls' texts (message boxes draw their message, kept in a private field).</summary>
		public static string AllText(Form f) =>
			f.Text + "\n" + string.Join("\n", Controls<Control>(f).Select(c => c.Text)) + "\n" +
			string.Join("\n", f.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
				.Where(x => x.FieldType == typeof(string)).Select(x => (string)x.GetValue(f)));

		private static IEnumerable<Form> OpenForms() => Application.OpenForms.Cast<Form>().Where(f => f != Host.Value).ToList();

		private static readonly HashSet<Form> Answered = new();

		private static void AnswerOpenDialogs()
		{
			List<(Func<Form, bool> Match, Action<Form> Act)> answers;
			lock (Answers) answers = Answers.ToList();
			foreach (var form in OpenForms())
			{
				// A form disabled under another's modal loop cannot act until that one closes.
				if (!form.Visible || !form.Enabled || Answered.Contains(form))
					continue;
				var answer = answers.FirstOrDefault(a => a.Match(form));
				if (answer.Act == null)
					continue;
				Answered.Add(form);
				form.BeginInvoke(new Action(() => answer.Act(form)));
			}
			Answered.RemoveWhere(f => f.IsDisposed);
		}

		private sealed class Removal : IDisposable
		{
			private readonly Action _remove;
			public Removal(Action remove) => _remove = remove;
			public void Dispose() => _remove();
		}
	}
}
