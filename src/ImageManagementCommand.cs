/*
 * Drives the dism.exe command-line tool as a child process to list, mount, unmount and clean up
 * WIM images, and to add drivers and packages to a mounted image. Each public operation builds an
 * option string and an argument string and passes them to ExeCommand, which every call here routes
 * to the asynchronous reader with no exit timeout. Success is decided by
 * StringAid.IsOperationCompletedSuccessfully over the captured standard output; standard error is
 * captured but not consulted. GetImageInfo first queries the whole file, extracts the image
 * indexes with RetrieveIndexTable, then queries each index and parses each answer into
 * IxtelioDismImageInfo. ImageFilePath, set by the constructor, and Exists come from
 * ImageManagementBase.
 */
namespace Norrano.Dism
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Norrano.Dism.Utilities;

    /// <summary>
    /// AddDriver and AddPackage turn exceptions from the process run into false; GetImageInfo,
    /// MountImage, UnmountImage, Cleanup and GetMountedWimInfo let them propagate to the caller.
    /// </summary>
    public class ImageManagementCommand : ImageManagementBase
    {
        /// <summary>
        /// With no path, ImageFilePath is the empty string; the operations that never read it
        /// (UnmountImage, Cleanup, GetMountedWimInfo, AddDriver, AddPackage) still build complete
        /// commands.
        /// </summary>
        public ImageManagementCommand()
            : this(String.Empty)
        {
        }

        public ImageManagementCommand(string imageFilePath)
        {
            // The path is stored as given, without trimming or checks, and is later wrapped in
            // quotes inside each /WimFile switch.
            ImageFilePath = imageFilePath;
        }

        public override void GetImageInfo(ref List<IxtelioDismImageInfo> pDismImageInfos)
        {
            // A null list makes the call a no-op. A non-null list is emptied before anything else
            // runs, so every later early return hands back an empty list rather than stale
            // entries.
            if (pDismImageInfos == null)
            {
                return;
            }

            if (pDismImageInfos.Count > 0)
            {
                pDismImageInfos.Clear();
            }

            // When the base-class Exists is false, no dism process is started.
            if (!Exists)
            {
                return;
            }

            // /english keeps dism's labels in English, which the "Index" token in
            // RetrieveIndexTable and the later text parsing match literally. The quotes around the
            // path keep spaces inside one argument.
            string arguments = string.Format("/WimFile:\"{0}\" /english", ImageFilePath);
            string pStandardOutputText = null;
            string pStandardErrorText = null;
            // Passing true selects ExeCommandAsync, which waits for dism to exit without a time
            // limit; the error text is collected but never examined here.
            ExeCommand(true, "/Get-WimInfo", arguments, out pStandardOutputText, out pStandardErrorText);

            if (string.IsNullOrEmpty(pStandardOutputText))
            {
                return;
            }

            // extract Index numbers and store them into a list
            List<int> indexTable = new List<int>();
            // For a two-image file, the summary lists "Index : 1" and "Index : 2", giving
            // indexTable [1, 2]. With no index lines there is nothing to query, and the list stays
            // empty.
            RetrieveIndexTable(pStandardOutputText, ref indexTable);
            if (indexTable.Count == 0)
            {
                return;
            }

            List<string> imagesInfo = new List<string>();
            // Each index costs one more dism run, so a file with three images starts four
            // processes in all. Runs with empty output are dropped silently, so imagesInfo can be
            // shorter than indexTable.
            foreach (int index in indexTable)
            {
                arguments = string.Format("/WimFile:\"{0}\" /Index:{1} /english", ImageFilePath, index);
                ExeCommand(true, "/Get-WimInfo", arguments, out pStandardOutputText, out pStandardErrorText);
                if (!string.IsNullOrEmpty(pStandardOutputText))
                {
                    imagesInfo.Add(pStandardOutputText);
                }
            }

            if (imagesInfo.Count == 0)
            {
                return;
            }

            IxtelioDismImageInfo dismImageInfo = null;
            foreach (string imageInfo in imagesInfo)
            {
                dismImageInfo = new IxtelioDismImageInfo(imageInfo);
                // A parse that left ImageIndex at -1, or that produced an Unsupported type, is
                // left out, so callers see only images that parsed and are of a supported type.
                if (dismImageInfo.ImageIndex != -1 && dismImageInfo.ImageType != IxtelioDismImageType.Unsupported)
                {
                    pDismImageInfos.Add(dismImageInfo);
                }
            }
        }

        /// <summary>
        /// Mounts image imageIndex of ImageFilePath at mountPath, read-only when bReadOnly is set,
        /// and returns true only when the output check reports success.
        /// </summary>
        public override bool MountImage(string mountPath, int imageIndex, bool bReadOnly)
        {
            bool bSucceeded = false;

            string arguments = String.Empty;
            string pStandardOutputText = String.Empty;
            string pStandardErrorText = String.Empty;

            // A null, empty or whitespace-only mount path fails without starting dism.
            if (string.IsNullOrEmpty(mountPath) || string.IsNullOrWhiteSpace(mountPath))
            {
                return bSucceeded;
            }

            // Image indexes count from 1, so 0 or a negative index is rejected up front; an index
            // beyond the file's image count is passed through unchecked.
            if (imageIndex < 1)
            {
                return bSucceeded;
            }

            // Example: file C:\img\install.wim, index 2, mount C:\mnt and read-only give
            // /WimFile:"C:\img\install.wim" /index:2 /MountDir:"C:\mnt" /ReadOnly /english.
            if (!bReadOnly)
            {
                arguments = String.Format("/WimFile:\"{0}\" /index:{1} /MountDir:\"{2}\" /english", ImageFilePath,
                                          imageIndex, mountPath);
            }
            else
            {
                arguments = String.Format("/WimFile:\"{0}\" /index:{1} /MountDir:\"{2}\" /ReadOnly /english", ImageFilePath,
                                          imageIndex, mountPath);
            }

            ExeCommand(true, "/Mount-Wim", arguments, out pStandardOutputText, out pStandardErrorText);
            // Empty output counts as failure without ever reaching the success check.
            if (string.IsNullOrEmpty(pStandardOutputText))
            {
                return bSucceeded;
            }

            // Success is judged only from the text of standard output; the process exit code is
            // never read.
            bSucceeded = StringAid.IsOperationCompletedSuccessfully(pStandardOutputText);
            if (!bSucceeded)
            {
                return bSucceeded;
            }

            return bSucceeded;
        }

        /// <summary>
        /// Unmounts whatever is mounted at mountPath; only the mount directory is passed, and
        /// ImageFilePath plays no part.
        /// </summary>
        public override bool UnmountImage(string mountPath, bool commitChanges)
        {
            bool bSucceeded = false;

            if (string.IsNullOrEmpty(mountPath) || string.IsNullOrWhiteSpace(mountPath))
            {
                return bSucceeded;
            }

            string arguments;
            // /Commit writes the changes made in the mount directory back into the image before
            // unmounting; /discard drops them.
            if (commitChanges)
            {
                arguments = String.Format("/MountDir:\"{0}\" /Commit /english", mountPath);
            }
            else
            {
                arguments = String.Format("/MountDir:\"{0}\" /discard /english", mountPath);
            }

            string pStandardOutputText = null;
            string pStandardErrorText = null;
            ExeCommand(true, "/Unmount-Wim", arguments, out pStandardOutputText, out pStandardErrorText);

            if (String.IsNullOrEmpty(pStandardOutputText))
            {
                return bSucceeded;
            }

            bSucceeded = StringAid.IsOperationCompletedSuccessfully(pStandardOutputText);
            if (!bSucceeded)
            {
                return bSucceeded;
            }

            return bSucceeded;
        }

        /// <summary>
        /// Unlike the mount calls, the image is addressed through its mount directory, passed as
        /// the /image option, so ImageFilePath is not used.
        /// </summary>
        public override bool AddDriver(string mountPath, string driverPath, bool bForceUnsigned, bool bRecurse)
        {
            bool bSucceeded = false;

            string arguments = String.Empty;
            string argImageOption = String.Empty;
            string pStandardOutputText = String.Empty;
            string pStandardErrorText = String.Empty;

            if (string.IsNullOrEmpty(mountPath) || string.IsNullOrWhiteSpace(mountPath))
            {
                return bSucceeded;
            }

            if (string.IsNullOrEmpty(driverPath) || string.IsNullOrWhiteSpace(driverPath))
            {
                return bSucceeded;
            }

            // Example: driverPath D:\drv with both flags set and mount C:\mnt yields
            // /image:"C:\mnt" /Add-Driver /Driver:"D:\drv" /ForceUnsigned /recurse /english,
            // because ExeCommand places the option before the argument string.
            arguments = String.Format("/Add-Driver /Driver:\"{0}\"", driverPath);
            if (bForceUnsigned)
            {
                arguments += " /ForceUnsigned";
            }
            if (bRecurse)
            {
                arguments += " /recurse";
            }
            arguments += " /english";

            // Any exception from building or running the command, including one rethrown by the
            // Exe helpers, becomes a false result here.
            try
            {
                argImageOption = String.Format("/image:\"{0}\"", mountPath);
                ExeCommand(true, argImageOption, arguments, out pStandardOutputText, out pStandardErrorText);
                if (string.IsNullOrEmpty(pStandardOutputText))
                {
                    return bSucceeded;
                }

                bSucceeded = StringAid.IsOperationCompletedSuccessfully(pStandardOutputText);
                if (!bSucceeded)
                {
                    return bSucceeded;
                }
            }
            catch
            {
                bSucceeded = false;
            }

            return bSucceeded;
        }

        /// <summary>
        /// driverPaths must not be null, because its Count is read outside the try block, so a null
        /// list throws instead of returning false. Entries are written as given, one /Driver switch
        /// each.
        /// </summary>
        public override bool AddDriver(string mountPath, List<string> driverPaths, bool bForceUnsigned, bool bRecurse)
        {
            bool bSucceeded = false;

            string arguments = String.Empty;
            string argImageOption = String.Empty;
            string pStandardOutputText = String.Empty;
            string pStandardErrorText = String.Empty;

            if (string.IsNullOrEmpty(mountPath) || string.IsNullOrWhiteSpace(mountPath))
            {
                return bSucceeded;
            }

            if (driverPaths.Count == 0)
            {
                return bSucceeded;
            }

            arguments = "/Add-Driver";
            // The paths D:\a.inf and D:\b give /Add-Driver /Driver:"D:\a.inf" /Driver:"D:\b", so
            // dism receives every driver in one run and reports one combined result.
            foreach (string driverPath in driverPaths)
            {
                arguments += String.Format(" /Driver:\"{0}\"", driverPath);
            }
            if (bForceUnsigned)
            {
                arguments += " /ForceUnsigned";
            }
            if (bRecurse)
            {
                arguments += " /recurse";
            }
            arguments += " /english";

            try
            {
                argImageOption = String.Format("/image:\"{0}\"", mountPath);
                ExeCommand(true, argImageOption, arguments, out pStandardOutputText, out pStandardErrorText);
                if (string.IsNullOrEmpty(pStandardOutputText))
                {
                    return bSucceeded;
                }

                bSucceeded = StringAid.IsOperationCompletedSuccessfully(pStandardOutputText);
                if (!bSucceeded)
                {
                    return bSucceeded;
                }
            }
            catch
            {
                bSucceeded = false;
            }

            return bSucceeded;
        }

        /// <summary>
        /// Runs /Cleanup-Wim with no image or mount directory and discards both outputs; the caller
        /// gets no indication of success.
        /// </summary>
        public override void Cleanup()
        {
            string arguments = String.Empty;
            string pStandardOutputText = String.Empty;
            string pStandardErrorText = String.Empty;

            arguments = "/English";
            ExeCommand(true, "/Cleanup-Wim", arguments, out pStandardOutputText, out pStandardErrorText);

            if (String.IsNullOrEmpty(pStandardOutputText))
            {
                return;
            }
        }

        /// <summary>
        /// Fills the caller's list with the images dism reports as mounted. A null list is ignored,
        /// and a non-null one is cleared first, so any failure leaves it empty.
        /// </summary>
        public override void GetMountedWimInfo(ref List<IxtelioMountedWimInfo> pIxtelioMountedWimInfos)
        {
            string arguments = string.Empty;
            string pStandardOutputText = string.Empty;
            string pStandardErrorText = string.Empty;

            if (pIxtelioMountedWimInfos == null)
            {
                return;
            }

            if (pIxtelioMountedWimInfos.Count > 0)
            {
                pIxtelioMountedWimInfos.Clear();
            }

            arguments = "/English";
            ExeCommand(true, "/Get-MountedWimInfo", arguments, out pStandardOutputText, out pStandardErrorText);

            if (string.IsNullOrEmpty(pStandardOutputText))
            {
                return;
            }

            // Two output checks gate the parsing, in this order: the run must report success, and
            // output that StringAid recognises as naming no mounted images then leaves the list
            // empty.
            if (!StringAid.IsOperationCompletedSuccessfully(pStandardOutputText))
            {
                return;
            }

            if (StringAid.IsNoMountedImagesFound(pStandardOutputText))
            {
                return;
            }

            // Only output that passed both checks reaches the converter, which receives the
            // caller's list by reference to fill.
            IxtelioMountedWimInfoConverter ixtelioMountedWimInfoConverter = new IxtelioMountedWimInfoConverter();
            ixtelioMountedWimInfoConverter.ToInfo(pStandardOutputText, ref pIxtelioMountedWimInfos);
        }

        /// <summary>
        /// packagePaths must not be null, because its Count is read before the try. Each path
        /// becomes a /PackagePath switch, and /IgnoreCheck and /PreventPending are appended only
        /// when their flags are set.
        /// </summary>
        public override bool AddPackage(string mountPath, List<string> packagePaths, bool bIgnoreCheck, bool bPreventPending)
        {
            bool bSucceeded = false;

            string arguments = String.Empty;
            string argImageOption = String.Empty;
            string pStandardOutputText = String.Empty;
            string pStandardErrorText = String.Empty;

            if (string.IsNullOrEmpty(mountPath) || string.IsNullOrWhiteSpace(mountPath))
            {
                return bSucceeded;
            }

            if (packagePaths.Count == 0)
            {
                return bSucceeded;
            }

            arguments = "/Add-Package";
            // Example: one path P:\kb.cab with only bPreventPending set and mount C:\mnt gives
            // /image:"C:\mnt" /Add-Package /PackagePath:"P:\kb.cab" /PreventPending /english.
            foreach (string packagePath in packagePaths)
            {
                arguments += String.Format(" /PackagePath:\"{0}\"", packagePath);
            }
            if (bIgnoreCheck)
            {
                arguments += " /IgnoreCheck";
            }
            if (bPreventPending)
            {
                arguments += " /PreventPending";
            }
            arguments += " /english";

            try
            {
                argImageOption = String.Format("/image:\"{0}\"", mountPath);
                ExeCommand(true, argImageOption, arguments, out pStandardOutputText, out pStandardErrorText);
                if (string.IsNullOrEmpty(pStandardOutputText))
                {
                    return bSucceeded;
                }

                bSucceeded = StringAid.IsOperationCompletedSuccessfully(pStandardOutputText);
                if (!bSucceeded)
                {
                    return bSucceeded;
                }
            }
            catch
            {
                bSucceeded = false;
            }

            return bSucceeded;
        }

        /// <summary>
        /// false selects ExeCommandSync, and true selects ExeCommandAsync with no exit timeout.
        /// Every call in these classes passes true.
        /// </summary>
        protected void ExeCommand(bool bAsynchronousOperation, string cmdOption, string cmdArgument,
                                  out string pStandardOutputText, out string pStandardErrorText)
        {
            if (!bAsynchronousOperation)
            {
                ExeCommandSync(cmdOption, cmdArgument, out pStandardOutputText, out pStandardErrorText);
            }
            else
            {
                ExeCommandAsync(cmdOption, cmdArgument, false, out pStandardOutputText, out pStandardErrorText);
            }
        }

        /// <summary>
        /// Runs dism.exe with cmdOption and cmdArgument joined by one space, and returns the full
        /// output and error text. Both out values start as empty strings, so a skipped run still
        /// leaves them non-null.
        /// </summary>
        protected void ExeCommandSync(string cmdOption, string cmdArgument,
                                      out string pStandardOutputText, out string pStandardErrorText)
        {
            Process process = null;
            ProcessStartInfo processStartInfo = null;
            string exeCommandLine = String.Empty;

            StreamReader exeStreamReader = null;
            StreamReader exeStreamErrorReader = null;

            pStandardOutputText = String.Empty;
            pStandardErrorText = String.Empty;

            // a command option should never be empty while command argument may be available or not.
            if (string.IsNullOrEmpty(cmdOption) || string.IsNullOrWhiteSpace(cmdOption))
            {
                return;
            }

            try
            {
                // cmdArgument must not be null, since Trim is called on it, and the resulting
                // exception is rethrown below. Example: "/Cleanup-Wim" and " /English " become
                // "/Cleanup-Wim /English".
                exeCommandLine = string.Format("{0} {1}", cmdOption.Trim(), cmdArgument.Trim());
                // UseShellExecute must be false for the stream redirection to be permitted;
                // CreateNoWindow keeps the console hidden.
                processStartInfo = new ProcessStartInfo("dism.exe", exeCommandLine)
                {
                    ErrorDialog = false,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                };
                process = new Process { StartInfo = processStartInfo };
                if (process.Start())
                {
                    exeStreamReader = process.StandardOutput;
                    exeStreamErrorReader = process.StandardError;

                    // Standard output is read to its end before standard error is read;
                    // WaitForExit follows once both reads have returned.
                    pStandardOutputText = exeStreamReader.ReadToEnd();
                    pStandardErrorText = exeStreamErrorReader.ReadToEnd();

                    // Wait for the process to finish, before continuing.
                    process.WaitForExit();
                }
            }
            catch
            {
                // The exception propagates unchanged, and the finally block still closes whichever
                // readers were assigned.
                throw;
            }
            finally
            {
                // The readers are assigned only after Start succeeded, so an earlier failure skips
                // both closes.
                if (exeStreamReader != null)
                {
                    exeStreamReader.Close();
                }
                if (exeStreamErrorReader != null)
                {
                    exeStreamErrorReader.Close();
                }
            }
        }

        /// <summary>
        /// Runs dism.exe and collects its output line by line through event handlers, so both pipes
        /// are drained at the same time. With bWaitForExitTimeout, the process gets at most 240
        /// seconds to exit; otherwise the wait has no limit. In either case, each stream then gets
        /// up to one second to deliver its end-of-stream marker.
        /// </summary>
        protected void ExeCommandAsync(string cmdOption, string cmdArgument, bool bWaitForExitTimeout,
                                      out string pStandardOutputText, out string pStandardErrorText)
        {
            ProcessStartInfo processStartInfo = null;
            int waitForExitMilliSeconds = 240000; // the maximal wait time is 240 seconds
            int waitForExitMilliSinglestep = 1000; // single step wait time is 1 second
            string exeCommandLine = String.Empty;

            // Each stream has its own buffer, filled only by its own handler. AppendLine rejoins
            // the lines with Environment.NewLine, which is what RetrieveIndexTable splits on.
            StringBuilder outputBuf = new StringBuilder();
            StringBuilder errorBuf = new StringBuilder();
            // This is true only when every wait in the chosen branch succeeded. It decides only
            // whether a timeout message is printed, never what text is returned.
            bool syncsReceivedExeErrorOutput = false;

            pStandardOutputText = String.Empty;
            pStandardErrorText = String.Empty;

            // a command option should never be empty while command argument may be available or not.
            if (string.IsNullOrEmpty(cmdOption) || string.IsNullOrWhiteSpace(cmdOption))
            {
                return;
            }

            try
            {
                exeCommandLine = string.Format("{0} {1}", cmdOption.Trim(), cmdArgument.Trim());
                processStartInfo = new ProcessStartInfo("dism.exe", exeCommandLine)
                {
                    ErrorDialog = false,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                };

                using (Process exeProcess = new Process())
                {
                    exeProcess.StartInfo = processStartInfo;

                    using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                    using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false))
                    {
                        // a handler for standard output delegates the event handlers.
                        // A delegate is a variable that holds a method signature; in this case, for a DataReceivedEventHandler method.
                        exeProcess.OutputDataReceived += (sender, e) =>
                        {
                            try
                            {
                                if (e.Data == null)
                                {
                                    // You can access any objects in the handler as closures, including AutoResetEvent objects.
                                    // What happens here is that when the process has finished executing,
                                    // it must also send the main program an end-of-stream marker.
                                    // The Set() of the AutoResetEvent handle is a way to send the mark.
                                    outputWaitHandle.Set();
                                }
                                else
                                {
                                    // append standard output text
                                    outputBuf.AppendLine(e.Data);
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception inside the handler is printed to the console and
                                // swallowed, so a failed append does not abort the run.
                                Console.WriteLine(ex);
                            }
                        };

                        // a handler for standard error delegates the event handlers.
                        // A delegate is a variable that holds a method signature; in this case, for a DataReceivedEventHandler method.
                        exeProcess.ErrorDataReceived += (sender, e) =>
                        {
                            try
                            {
                                if (e.Data == null)
                                {
                                    // You can access any objects in the handler as closures, including AutoResetEvent objects.
                                    // What happens here is that when the process has finished executing,
                                    // it must also send the main program an end-of-stream marker.
                                    // The Set() of the AutoResetEvent handle is a way to send the mark.
                                    errorWaitHandle.Set();
                                }
                                else
                                {
                                    errorBuf.AppendLine(e.Data);
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex);
                            }
                        };

                        // If Start reports false, both outputs stay empty and the method returns
                        // at once.
                        if (!exeProcess.Start())
                        {
                            return;
                        }

                        // Asynchronous reading can begin only after Start and must be requested
                        // for each redirected stream; from here on, the handlers run on other
                        // threads.
                        exeProcess.BeginOutputReadLine();
                        exeProcess.BeginErrorReadLine();

                        if (bWaitForExitTimeout)
                        {
                            // The && operators short-circuit: if dism has not exited within 240000
                            // ms, the handle waits are skipped and whatever lines have arrived so
                            // far are returned.
                            syncsReceivedExeErrorOutput =
                                exeProcess.WaitForExit(waitForExitMilliSeconds)
                                && outputWaitHandle.WaitOne(waitForExitMilliSinglestep)
                                && errorWaitHandle.WaitOne(waitForExitMilliSinglestep);

                            if (!syncsReceivedExeErrorOutput)
                            {
                                Console.WriteLine("Process and AutoResetEvent objects are timed out ...");
                            }

                            pStandardOutputText = outputBuf.ToString();
                            pStandardErrorText = errorBuf.ToString();
                        }
                        else
                        {
                            // Without a timeout, the call blocks until dism exits, however long a
                            // mount or commit takes; each handle then gets one second.
                            exeProcess.WaitForExit();
                            syncsReceivedExeErrorOutput =
                                outputWaitHandle.WaitOne(waitForExitMilliSinglestep)
                                && errorWaitHandle.WaitOne(waitForExitMilliSinglestep);

                            if (!syncsReceivedExeErrorOutput)
                            {
                                Console.WriteLine("AutoResetEvent objects are timed out ...");
                            }

                            pStandardOutputText = outputBuf.ToString();
                            pStandardErrorText = errorBuf.ToString();
                        }
                    } // end of using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                } // end of using (Process exeProcess = new Process())
            }
            catch
            {
                // Exceptions, such as a null cmdArgument failing at Trim, reach the caller
                // unchanged after the using blocks have disposed of the process and the handles.
                throw;
            }
        }

        /// <summary>
        /// Collects, in output order, the integer after the first colon on each line that contains
        /// the index token. pIndexTable must not be null; it is cleared first, so a text with no
        /// usable line leaves it empty.
        /// </summary>
        protected void RetrieveIndexTable(string outputText, ref List<int> pIndexTable)
        {
            if (pIndexTable.Count > 0)
            {
                pIndexTable.Clear();
            }

            if (string.IsNullOrEmpty(outputText) || string.IsNullOrWhiteSpace(outputText))
            {
                return;
            }

            // "Index" is tried first, and "index" only when the capitalised form appears nowhere,
            // so a text containing both is matched on its "Index" lines alone.
            string strToken = "Index";
            if (!outputText.Contains(strToken))
            {
                strToken = "index";
                if (!outputText.Contains(strToken))
                {
                    return;
                }
            }

            // Splitting on Environment.NewLine matches how ExeCommandAsync joined the lines.
            string[] resultBuf = outputText.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            if (resultBuf.Count() == 0)
            {
                return;
            }

            int resultBufCnt = resultBuf.Count(); // hold resultBuf.Count, as it will be called many times
            for (int i = 0; i < resultBufCnt; i++)
            {
                if (!string.IsNullOrEmpty(resultBuf[i]) && !string.IsNullOrWhiteSpace(resultBuf[i]))
                {
                    if (resultBuf[i].Contains(strToken))
                    {
                        // Example: "Index : 2" splits into "Index " and " 2", and Int32.TryParse
                        // accepts the surrounding spaces, giving 2. A line such as "Name : Index
                        // test" yields " Index test", which fails to parse and is skipped.
                        string[] imageNameIndex = resultBuf[i].Split(new[] { ":" }, StringSplitOptions.None);

                        // must be "Index : 1"(2) or "index:1"(2)
                        if (imageNameIndex.Count() >= 2)
                        {
                            int indexValue = 0;
                            if (Int32.TryParse(imageNameIndex[1], out indexValue))
                            {
                                pIndexTable.Add(indexValue);
                            }
                        }
                    }
                }
            }
        }
    }
}
