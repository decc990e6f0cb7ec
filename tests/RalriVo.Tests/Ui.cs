using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalriVo.Tests {
    // Runs launcher code the way Application.Run does: on one STA thread with the WinForms
    // synchronization context, so awaits come back to the window's thread. Mono's context posts through
    // one control made on the first thread that uses it, so every test runs on that same thread.
    static class Ui {
        /// <summary>
        /// The static initializer makes one worker thread for the whole run. Every body queues onto
        /// it.
        /// </summary>
        static readonly BlockingCollection<Action> Bodies = StartWorker();

        static BlockingCollection<Action> StartWorker() {
            var bodies = new BlockingCollection<Action>();
            // A background thread, so a stuck body doesn't keep the process alive at exit.
            var thread = new Thread(delegate() { foreach (Action next in bodies.GetConsumingEnumerable()) next(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return bodies;
        }

        internal static void Run(Action body) {
            Exception failure = null;
            var done = new ManualResetEventSlim();
            Bodies.Add(delegate {
                // Each body gets a new context, but it is still created on the same thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // The error is carried back to the caller and rethrown with its original stack.
                try { body(); } catch (Exception error) { failure = error; } finally { done.Set(); }
            });
            done.Wait();
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        // A fresh settings folder (LocalApplicationData, which Mono reads from XDG_DATA_HOME).
        internal static string FreshAppData() {
            string folder = Path.Combine(Path.GetTempPath(), "ralrivo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Must be set before the launcher first resolves its settings path. The returned path
            // is the launcher's folder inside.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            return Path.Combine(folder, "RalriVo");
        }

        internal static void Until(Func<bool> done, string what, int milliseconds = 30000) {
            var watch = Stopwatch.StartNew();
            while (!done()) {
                if (watch.ElapsedMilliseconds > milliseconds) throw new TimeoutException("timed out waiting for " + what);
                // Pumping lets posted continuations and timers run. A plain blocking wait would
                // deadlock any await on this thread.
                Application.DoEvents();
                Thread.Sleep(15);
            }
        }

        internal static void Wait(Task task) {
            Until(() => task.IsCompleted, "a task");
            // GetResult rethrows the task's own exception, not an AggregateException.
            task.GetAwaiter().GetResult();
        }

        // Acts on a dialog the launcher shows modally: a WinForms timer ticks inside the dialog's loop.
        internal static void OnDialog<T>(Func<T, bool> act) where T : Form {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate {
                // Only visible forms are matched, so a closed dialog is skipped. The timer keeps
                // ticking until act returns true.
                T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible);
                if (dialog != null && act(dialog)) { timer.Stop(); timer.Dispose(); }
            };
            timer.Start();
        }

        internal static T Find<T>(Control root, string name) where T : Control {
            // There must be exactly one control with that name anywhere below root.
            return (T)root.Controls.Find(name, true).Single();
        }

        internal static T Get<T>(object target, string field) {
            return (T)Member(target.GetType(), field).GetValue(target);
        }

        internal static void Set(object target, string field, object value) {
            Member(target.GetType(), field).SetValue(target, value);
        }

        // Calls a private member; a returned task is pumped to its end.
        internal static object Call(object target, string method, params object[] arguments) {
            object result = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Single(m => m.Name == method && m.GetParameters().Length == arguments.Length).Invoke(target, arguments);
            var task = result as Task;
            if (task != null) Wait(task);
            return result;
        }

        private static FieldInfo Member(Type type, string name) {
            // Private fields declared in a base class aren't found. The null result then makes Get
            // and Set throw.
            return type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        }
    }
}
