/*
 * Shared support for the tests: finding files in the checkout, giving each test its own scratch
 * folder, running UI code on one long-lived STA thread, reading private fields and scripting HTTP
 * replies. OnUiThread queues a body to that thread and blocks the caller until it ends, then
 * rethrows any failure wrapped. PumpUntil lets forms process messages on the calling thread while
 * it waits for a state. Parallel runs are off for the whole assembly, so tests never share the UI
 * thread or working folder at the same time.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The UI tests share the process's working folder and one X display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelraZo.OnlineSetup.Tests
{
    internal static class Helpers
    {
        /// <summary>A path inside the checkout, found above the test's output folder.</summary>
        internal static string Repo(params string[] parts)
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent;
            return Path.Combine(folder.FullName, Path.Combine(parts));
        }

        internal static string Served(Package package)
        {
            return Repo("stubs", "release-server", "served", package.RelativePath);
        }

        internal static string TempFolder()
        {
            // A new GUID on each call keeps the folders of different tests apart. They sit under
            // the output folder and are not deleted here.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scratch", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// One STA thread runs every UI test body: Mono's WindowsFormsSynchronizationContext posts
        /// continuations to the thread that first created it, so that thread must outlive each test.
        /// </summary>
        private static readonly BlockingCollection<Action> uiWork = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() => {
                // The context is installed before the loop, so each work item and every
                // continuation it posts run on this thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action item in work.GetConsumingEnumerable()) item();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        internal static void OnUiThread(Action body)
        {
            Exception failure = null;
            using (var done = new ManualResetEventSlim()) {
                // Failures are captured rather than thrown, so the worker loop survives a failed
                // test, and done is set in either case.
                uiWork.Add(() => { try { body(); } catch (Exception exception) { failure = exception; } done.Set(); });
                done.Wait();
            }
            // The failure is rethrown on the calling thread with the original exception kept as
            // the inner exception.
            if (failure != null) throw new Exception("UI test failed", failure);
        }

        internal static void PumpUntil(Func<bool> done, int seconds = 60)
        {
            DateTime limit = DateTime.UtcNow.AddSeconds(seconds);
            while (!done()) {
                if (DateTime.UtcNow > limit) throw new TimeoutException("The form did not reach the expected state.");
                // DoEvents handles pending messages on the calling thread, so this must run inside
                // OnUiThread for a form's posted continuations to advance.
                Application.DoEvents(); Thread.Sleep(20);
            }
        }

        internal static T Field<T>(object owner, string name)
        {
            // Reads a non-public instance field by name from the object's runtime type.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }
    }

    /// <summary>Answers every request with the reply it is given, as the release server never would.</summary>
    internal sealed class ReplyHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage> reply;
        internal ReplyHandler(Func<HttpRequestMessage, HttpResponseMessage> reply) { this.reply = reply; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Returns the reply synchronously and ignores the token, so cancellation can only act
            // while the response body is being read.
            return Task.FromResult(reply(request));
        }
    }
}
