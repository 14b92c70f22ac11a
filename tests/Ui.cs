using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace Eltavan.Studio.Tests;

/// <summary>
/// Builds the launcher through its own constructor on a UI thread of its own, shows it on the
/// X display, pumps its messages until a condition holds and clicks its own controls.
/// </summary>
internal static class Ui
{
    static readonly System.Collections.Concurrent.BlockingCollection<Action> work = new System.Collections.Concurrent.BlockingCollection<Action>();
    static Thread thread;

    /// <summary>
    /// Runs body on the one STA thread that owns every window of the tests (Mono's Windows Forms
    /// keeps to the thread that made its first window); its failure is rethrown here.
    /// </summary>
    internal static void Run(Action body)
    {
        lock (work)
        {
            if (thread == null)
            {
                thread = new Thread(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    while (true)
                    {
                        if (work.TryTake(out var next, 10)) next();
                        Application.DoEvents();
                    }
                }) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
        }
        Exception failure = null;
        using var done = new ManualResetEventSlim();
        work.Add(() =>
        {
            try { body(); }
            catch (Exception error) { failure = error; }
            finally
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                Pump(300);
                done.Set();
            }
        });
        done.Wait();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Pumps messages until the condition holds; fails after the time limit.</summary>
    internal static void Until(Func<bool> condition, string what, int seconds = 60)
    {
        var limit = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > limit) throw new TimeoutException("Não aconteceu a tempo: " + what);
            Application.DoEvents();
            Thread.Sleep(15);
        }
    }

    /// <summary>Pumps messages for a while, for a state that must not change.</summary>
    internal static void Pump(int milliseconds)
    {
        var limit = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < limit) { Application.DoEvents(); Thread.Sleep(15); }
    }

    /// <summary>The launcher as Main builds it, shown and past its first load.</summary>
    internal static Launcher Open()
    {
        var form = new Launcher(new Store());
        form.Show();
        Until(() => Field<bool>(form, "readyForRequests") && !Field<bool>(form, "busy"), "o launcher abrir");
        return form;
    }

    internal static IEnumerable<Control> All(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var inner in All(child)) yield return inner;
        }
    }

    internal static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        return All(root).OfType<T>().FirstOrDefault(match) ?? throw new InvalidOperationException("Controle ausente: " + typeof(T).Name);
    }

    /// <summary>The shown button with this caption.</summary>
    internal static Button Button(Control root, string text)
    {
        return Find<Button>(root, item => item.Text == text && item.Visible);
    }

    internal static void Click(Control root, string text)
    {
        Click(Button(root, text));
    }

    internal static void Click(Button button)
    {
        if (!button.Enabled) throw new InvalidOperationException("Botão desligado: " + button.Text);
        button.PerformClick();
    }

    internal static T Field<T>(object owner, string name)
    {
        return (T)Member(owner.GetType(), name).GetValue(owner);
    }

    internal static void Set(object owner, string name, object value)
    {
        Member(owner.GetType(), name).SetValue(owner, value);
    }

    static FieldInfo Member(Type type, string name)
    {
        for (var item = type; item != null; item = item.BaseType)
        {
            var field = item.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null) return field;
        }
        throw new MissingFieldException(type.Name, name);
    }

    /// <summary>Runs act on the first open form of type T once it shows, inside any modal loop.</summary>
    internal static void WhenOpen<T>(Action<T> act, Func<T, bool> match = null) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += delegate
        {
            var form = Application.OpenForms.OfType<T>().FirstOrDefault(item => item.Visible && (match == null || match(item)));
            if (form == null) return;
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }

    /// <summary>Calls step on every timer tick, also inside modal loops, until it returns true.</summary>
    internal static void During(Func<bool> step)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += delegate { if (step()) timer.Dispose(); };
        timer.Start();
    }

    /// <summary>Answers the next message box with the button that has this caption.</summary>
    internal static void Answer(string caption, Action<string> seen = null)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += delegate
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(item => item.Visible && item.Modal && All(item).OfType<Button>().Any(button => button.Text.Replace("&", "") == caption));
            if (box == null) return;
            timer.Dispose();
            seen?.Invoke(string.Join("\n", All(box).Select(control => control.Text)) + "\n" + box.Text);
            All(box).OfType<Button>().First(button => button.Text.Replace("&", "") == caption).PerformClick();
        };
        timer.Start();
    }

    /// <summary>Raises a key press on the control as the keyboard would.</summary>
    internal static void Key(Control control, Keys key)
    {
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { new KeyEventArgs(key) });
    }

    /// <summary>Raises Click on a control that has no PerformClick (a picture, a reason card).</summary>
    internal static void RaiseClick(Control control)
    {
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
    }

    internal static void Close(Form form)
    {
        form.Close();
        form.Dispose();
    }
}
