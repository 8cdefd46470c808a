/*
 * Runs one command line against a single OneDriveControl. The first argument selects an entry in a
 * table that pairs each handler with the exact number of arguments it takes, and the handler
 * returns the text to print. Every handler shares the same control and a token that never cancels.
 * The control's errorstr is checked both after a handler that returned normally and after one that
 * threw. Lines and Info turn drive items into the tab-separated rows and the key-value lines that
 * list, search, shared, info, move and upload print.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OneDrive;

namespace OneDriveView
{
    /// <summary>
    /// The console start: one command a run, through the fullest public call of OneDriveControl.
    /// Prints what the call returns; on failure prints errorstr and returns 1, and a wrong command
    /// prints the usage and returns 2.
    /// </summary>
    public static class ConsoleFunc
    {
        /// <summary>
        /// Printed to standard error for an unknown command and also for a known one given the
        /// wrong number of arguments, so its argument lists should match the counts in the table
        /// below.
        /// </summary>
        const string Usage = @"usage: OneDriveView.exe <command> <arguments>
  list <path>                              info <path>
  search <text>                            shared
  mkdir <parent path> <name>               move <path> <new parent path>
  delete <path>                            ismulti <path>
  upload <local file> <folder path>        upload-session <local file> <folder path>
  upload-split <local file> <folder id>    upload-enc <local file> <folder id>
  download <path> <local file>             copy <local file> <local folder/>
  queue <path> <startsec> <durationsec>    stream <path> <startsec> <durationsec>";

        public static async Task<int> MainFunc(string[] args)
        {
            // Every handler captures this one instance, so the errorstr read after a handler
            // belongs to the same control that handler used.
            var ctl = new OneDriveControl();
            var ct = CancellationToken.None;
            // Item1 counts only the arguments after the command word, while Item2 receives the
            // whole args array, so a[1] is the first argument and a[0] is the command itself.
            var commands = new Dictionary<string, Tuple<int, Func<string[], Task<string>>>>
            {
                { "list", Command(1, async a => Lines((await ctl.GetFolder_path(a[1], ct)).value)) },
                { "info", Command(1, async a => Info(await ctl.GetFile_path(a[1], ct))) },
                { "search", Command(1, async a =>
                    {
                        var found = await ctl.GetFolder_search(a[1], ct);
                        // The search count goes on its own first line, ahead of one row per
                        // returned item.
                        return found.count + Environment.NewLine + Lines(found.value);
                    }) },
                { "shared", Command(0, async a => Lines(ctl.ParseItemJson<FolderRequest>(await ctl.GetSharedWithMe(ct)).value)) },
                { "mkdir", Command(2, async a => ctl.ParseItemJson<ResponseFolder>(await ctl.CreateFolderByPath(a[1], a[2], ct)).id) },
                { "move", Command(2, async a => Info(ctl.ParseItemJson<ResponseFolder>(await ctl.MoveItemsByPath(a[1], a[2], ct)))) },
                { "delete", Command(1, async a => { await ctl.DeleteItemByPath(a[1], ct); return "deleted " + a[1]; }) },
                { "upload", Command(2, async a =>
                    {
                        // The stream stays open until the awaited upload inside the using has
                        // finished, and the uploaded item takes the local file's name.
                        using (var file = File.OpenRead(a[1]))
                            return Info(ctl.ParseItemJson<ResponseFolder>(await ctl.UploadFileByPath(file, Path.GetFileName(a[1]), a[2], ct)));
                    }) },
                { "upload-session", Command(2, async a =>
                    {
                        using (var file = File.OpenRead(a[1]))
                        {
                            var item = ctl.ParseItemJson<ResponseFolder>(await ctl.SaveToOneDrive(a[2], Path.GetFileName(a[1]), file));
                            // A null parse result is turned into an exception, so the catch below
                            // prints errorstr, or this message when errorstr is null, and returns
                            // 1.
                            if (item == null)
                                throw new IOException("upload session failed");
                            return Info(item);
                        }
                    }) },
                { "upload-split", Command(2, async a => (await ctl.UploadFileSeparateAsync(a[1], a[2], ct)).ToString()) },
                { "upload-enc", Command(2, async a => (await ctl.UploadFileSeparate_Single(a[1], a[2], ct)).ToString()) },
                { "download", Command(2, async a => { await ctl.downloadmultistream(a[1], a[2], ct); return a[2]; }) },
                { "ismulti", Command(1, async a => (await ctl.IsMultiBlock_path(a[1], ct)).ToString()) },
                { "copy", Command(2, async a => (await ctl.CopyFileSeparateLocalAsync(a[1], a[2], ct)).ToString()) },
                { "queue", Command(3, async a => { await ctl.SendUDP_byPath(a[1], double.Parse(a[2]), double.Parse(a[3]), ct); return ""; }) },
                { "stream", Command(3, async a =>
                    {
                        var item = await ctl.GetFile_path(a[1], ct);
                        try
                        {
                            // The seconds are parsed with the current culture's number format;
                            // text it rejects throws FormatException, which the outer catch turns
                            // into exit code 1.
                            await ctl.YieldDecrypt(item, double.Parse(a[2]), double.Parse(a[3]), ct);
                        }
                        catch (OperationCanceledException)
                        {
                            // StreamSender ends this way once durationsec of TOT time is sent.
                        }
                        return "sent " + a[1];
                    }) },
            };

            Tuple<int, Func<string[], Task<string>>> command;
            // Example: "list /docs" gives a length of 2, matching 1 + 1; "list" alone or "list /a
            // /b" fails the count and prints the usage.
            if (args.Length == 0 || !commands.TryGetValue(args[0], out command) || args.Length != command.Item1 + 1)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            try
            {
                string result = await command.Item2(args);
                // A handler can return normally while the control has recorded an error; that
                // still counts as failure, and the result is not printed.
                if (ctl.errorstr != null)
                {
                    Console.Error.WriteLine(ctl.errorstr);
                    return 1;
                }
                Console.WriteLine(result);
                return 0;
            }
            catch (Exception e)
            {
                // A recorded error is printed in place of the exception, whose text is only the
                // fallback.
                Console.Error.WriteLine(ctl.errorstr ?? e.ToString());
                return 1;
            }
        }

        static Tuple<int, Func<string[], Task<string>>> Command(int argc, Func<string[], Task<string>> run)
        {
            return Tuple.Create(argc, run);
        }

        static string Lines(IEnumerable<ResponseFolder> items)
        {
            // One tab-separated row per item: id, size, name, then "folder" when the item has a
            // folder facet and "file" otherwise; an empty sequence gives an empty string.
            return string.Join(Environment.NewLine, items.Select(x => x.id + "\t" + x.size + "\t" + x.name + "\t" + (x.folder != null ? "folder" : "file")));
        }

        static string Info(ResponseFolder item)
        {
            // Id, name, size and modification time are always printed. Child count and parent path
            // appear only when the item carries them, and duration only when it is above zero.
            var lines = new List<string> { "id: " + item.id, "name: " + item.name, "size: " + item.size, "lastModifiedDateTime: " + item.lastModifiedDateTime };
            if (item.folder != null)
                lines.Add("childCount: " + item.folder.childCount);
            if (item.parentReference != null)
                lines.Add("parent: " + item.parentReference.path);
            if (item.duration > 0)
                lines.Add("duration: " + item.duration);
            return string.Join(Environment.NewLine, lines);
        }
    }
}
