/*
 * Each Open fetches a folder listing and continues on the UI thread's synchronization context, so
 * Show runs on the UI thread, where it may change the ListView and the title. Each row's Tag holds
 * the absolute path to open, and that is all OpenSelected and the ".." row need to navigate.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using OneDrive;

namespace OneDriveView
{
    /// <summary>
    /// Browses the drive: the root's children at the start, a folder's children on a double-click,
    /// the parent again from the ".." row.
    /// </summary>
    public class Form1 : Form
    {
        readonly OneDriveControl control = new OneDriveControl();
        internal readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };

        public Form1()
        {
            Text = "OneDriveView";
            Width = 640;
            Height = 480;
            list.Columns.Add("Name", 400);
            list.Columns.Add("Size", 150);
            list.DoubleClick += (s, e) => OpenSelected();
            Controls.Add(list);
            Load += (s, e) =>
            {
                // The control is initialised here, before the first listing of the root is
                // requested.
                control.Init();
                Open("/");
            };
        }

        /// <summary>
        /// Opens the folder of the selected row; a file row holds no path and opens nothing.
        /// </summary>
        internal Task OpenSelected()
        {
            var path = list.SelectedItems.Count > 0 ? (string)list.SelectedItems[0].Tag : null;
            return path == null ? Task.FromResult(0) : Open(path);
        }

        internal Task Open(string path)
        {
            // TaskScheduler.FromCurrentSynchronizationContext throws InvalidOperationException
            // when the calling thread has no synchronization context, so Open has to be called
            // from the UI thread.
            return control.GetFolder_path(path)
                .ContinueWith(t => Show(path, t), TaskScheduler.FromCurrentSynchronizationContext());
        }

        void Show(string path, Task<FolderRequest> listing)
        {
            if (listing.IsFaulted)
            {
                // On failure the title shows the control's errorstr, and the rows already shown
                // stay as they were.
                Text = "OneDriveView - " + control.errorstr;
                return;
            }
            Text = "OneDriveView - " + path;
            list.BeginUpdate();
            list.Items.Clear();
            if (path != "/")
            {
                // The parent is the path up to its last slash: "/a/b" gives "/a", and "/a" gives
                // an empty string, which the next line turns into "/".
                var parent = path.Substring(0, path.LastIndexOf('/'));
                list.Items.Add(new ListViewItem(new[] { "..", "" }) { Tag = parent == "" ? "/" : parent });
            }
            foreach (var item in listing.Result.value)
            {
                if (item.folder != null)
                    list.Items.Add(new ListViewItem(new[] { item.name + "/", "<folder>" }) { Tag = path.TrimEnd('/') + "/" + item.name });
                else
                    list.Items.Add(new ListViewItem(new[] { item.name, item.size.ToString() }));
            }
            list.EndUpdate();
        }
    }
}
