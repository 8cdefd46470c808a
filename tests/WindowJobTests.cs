/*
 * Tests the window and the sign-in path against the stub server. The Form1 test runs the form's
 * message loop on its own STA thread and reads or changes its list only by Invoke and BeginInvoke
 * onto that thread. The sign-in test seeds the settings source and polls until the background work
 * shows its results, using Until as the polling helper.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GmaLib;
using OneDriveView;
using Xunit;

namespace OneDrive.Tests
{
    /// <summary>The window (Form1 under Xvfb) and sign-in (OneDriveControl.Init).</summary>
    [Collection("server")]
    public class WindowJobTests
    {
        readonly StubFixture stub;

        public WindowJobTests(StubFixture stub)
        {
            this.stub = stub;
        }

        static bool Until(Func<bool> condition)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, then returns the condition's
            // final value, so a late success still counts.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void Form1_ListsTheRoot_AndAFolderOnADoubleClick_AndGoesBackUp()
        {
            Form1 form = null;
            // form is assigned on the UI thread, so the test waits for it to be non-null with its
            // handle created before any Invoke.
            var ui = new Thread(() => Application.Run(form = new Form1())) { IsBackground = true };
            // The Windows Forms message loop needs an STA thread.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // The listing runs on the window's own thread, which answers in time unless it is blocked.
            Func<string[]> rows = () =>
            {
                var call = form.BeginInvoke(new Func<string[]>(() => form.list.Items.Cast<ListViewItem>().Select(x => x.Text).ToArray()));
                // A 20-second wait turns a blocked UI thread into a failed assertion instead of a
                // hang.
                Assert.True(call.AsyncWaitHandle.WaitOne(20000));
                return (string[])form.EndInvoke(call);
            };
            Action<string> open = name => ((System.Threading.Tasks.Task)form.Invoke(new Func<System.Threading.Tasks.Task>(() =>
            {
                form.list.Items.Cast<ListViewItem>().First(x => x.Text == name).Selected = true;
                // Invoke hands the Task from OpenSelected back to the test thread, which waits on
                // it so the list is refreshed before the next rows call.
                return form.OpenSelected();
            }))).Wait();
            try
            {
                Assert.True(Until(() => form != null && form.IsHandleCreated && rows().Contains("Docs/")));
                Assert.Contains("rec.ts", rows());
                open("Docs/");
                // Inside a folder, the first row is .. followed by the folder's children.
                Assert.Equal(new[] { "..", "notes.txt" }, rows());
                open("..");
                Assert.Contains("Docs/", rows());
            }
            finally
            {
                // Close is posted to the UI thread, and the bounded Join keeps a stuck window from
                // holding up the run.
                form.BeginInvoke(new Action(form.Close));
                ui.Join(20000);
            }
        }

        [Fact]
        public void Init_TradesTheRefreshToken_AndPutsTheRootIdOnTheClipboard_OrStopsWhenRefused()
        {
            foreach (var refresh in new[] { "refused-token", StubFixture.Token })
            {
                // Deleting gmalib.xml on each pass starts from empty settings.
                File.Delete(stub.Local("gmalib.xml"));
                var source = Manager.SettingInformation.GetSetting("Source");
                source.SetData("OneDrive_SignedIn", true);
                source.SetData("OneDrive_ClientId", "client");
                source.SetData("OneDrive_AccessToken", "old-access");
                source.SetData("OneDrive_RefreshToken", refresh);
                new OneDriveControl().Init();
                if (refresh != StubFixture.Token)
                {
                    // A refused refresh token must leave both stored tokens unchanged two seconds
                    // later.
                    Thread.Sleep(2000);
                    Assert.Equal("old-access", source.GetData("OneDrive_AccessToken"));
                    Assert.Equal(refresh, source.GetData("OneDrive_RefreshToken"));
                    continue;
                }
                // Init returns before the exchange is done, so the new access token is polled for.
                Assert.True(Until(() => (string)source.GetData("OneDrive_AccessToken") != "old-access"));
                Assert.NotEqual(refresh, source.GetData("OneDrive_RefreshToken"));
                object onClipboard = null;
                Assert.True(Until(() =>
                {
                    // Clipboard access needs an STA thread, so each poll reads it on a fresh one.
                    var sta = new Thread(() => onClipboard = Clipboard.GetData("resourceid"));
                    sta.SetApartmentState(ApartmentState.STA);
                    sta.Start();
                    sta.Join();
                    return onClipboard != null;
                }));
                // The clipboard must hold the root's id, the same value info prints for /.
                Assert.Equal(stub.Id("/"), onClipboard);
            }
        }
    }
}
