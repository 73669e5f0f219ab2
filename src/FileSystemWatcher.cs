/*
 * Watches a macOS directory tree through an FSEventStream and turns the per-item flags it reports
 * into change records with paths relative to the watched root, raised as one batch per callback.
 * init normalizes the path, releases any earlier stream and, if no run loop thread exists yet,
 * starts one. That thread pumps its run loop in one-second slices until disposal clears the
 * keep-running flag. init waits until the thread has published its run loop, then schedules the
 * stream on it and starts it. Stream callbacks are mapped by OnFSEventStreamEvents,
 * GetReplicaEventForFilesystemEvent and GetRelativePath, and failures are reported through the
 * error event.
 */
using Utilities.ErrorReporting;

namespace Utilities.MacOS
{
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using CoreServices;
    using Foundation;
    using Utilities.Interfaces;

    public class FileSystemWatcher : IFileSystemWatcher, IDisposable
    {
        #region Events

        public event EventHandler error;
        public event Utilities.Interfaces.FilesChangedEventHandler filesChanged;

        #endregion

        #region Constants

        /// <summary>
        /// Labels passed to FilesystemEvent as the kind of change.
        /// </summary>
        private const string EVENTTYPE_NEW = "New";
        private const string EVENTTYPE_DELETED = "Deleted";
        private const string EVENTTYPE_DATAUPDATED = "DataUpdated";
        private const string EVENTTYPE_PROPERTIESUPDATED = "PropertiesUpdated";
        private const string EVENTTYPE_SYNCRENAME = "SyncRename";

        private static readonly ILog log = LogManager.GetLogger(typeof(FileSystemWatcher));
        #endregion

        #region Fields

        private string _strWatchPath;
        private FSEventStream _objEventStream;
        /// <summary>
        /// FSEvents waits this long after a change so that nearby changes arrive together in one
        /// callback.
        /// </summary>
        private TimeSpan _tsEventLatency;
        /// <summary>
        /// Written by the background thread and read by init; it is reset to null when that
        /// thread's loop ends.
        /// </summary>
        private NSRunLoop _objRunLoop;
        private object _objLock = new object();
        /// <summary>
        /// Written by init and Dispose and polled by the run loop thread, which ends once this is
        /// false.
        /// </summary>
        private bool _blnKeepRunning = false;

        #endregion
        #region Methods

        /// <summary>
        /// pDelay is the latency in seconds. Returns true only when the directory exists and the
        /// stream has started; a missing directory returns false, and any exception is reported and
        /// also returns false.
        /// </summary>
        public bool init(string pWatchPath, int pDelay)
        {
            try
            {
                _tsEventLatency = TimeSpan.FromSeconds(pDelay);
                _strWatchPath = pWatchPath.Trim();

                // The trailing separator is trimmed so that GetRelativePath can strip the root as
                // a plain prefix, for example "/Users/a/Sync/" becomes "/Users/a/Sync". The root
                // "/" is left alone because trimming it would leave an empty string.
                if (_strWatchPath != System.IO.Path.DirectorySeparatorChar.ToString())
                    _strWatchPath = _strWatchPath.TrimEnd(System.IO.Path.DirectorySeparatorChar);
                if (System.IO.Directory.Exists(_strWatchPath))
                {
                    Console.WriteLine("Creating new FSEventStream: latency={0}, path={1}", _tsEventLatency, _strWatchPath);
                    // A repeated init releases the previous stream, so only the new one reports.
                    if (_objEventStream != null)
                    {
                        _objEventStream.Events -= OnFSEventStreamEvents;
                        _objEventStream.Dispose();
                    }
                    // FileEvents makes the stream report individual files rather than only the
                    // directories that changed.
                    _objEventStream = new FSEventStream(new[] { _strWatchPath }, _tsEventLatency, FSEventStreamCreateFlags.FileEvents);
                    _objEventStream.Events += OnFSEventStreamEvents;
                    // Set before the thread starts, so its loop runs at least once.
                    _blnKeepRunning = true;

                    lock (_objLock)
                    {
                        // A later init reuses the existing run loop thread, and the lock lets only
                        // one caller create it.
                        if (_objRunLoop == null)
                        {
                            // Without this wait, ScheduleWithRunLoop below could receive a null
                            // run loop.
                            using (var objRunLoopReady = new AutoResetEvent(false))
                            {
                                NSThread.Start(() =>
                                {
                                    using (var objPool = new NSAutoreleasePool())
                                    {
                                        NSThread.Current.Name = string.Format("FSEventshandler [{0}]", _strWatchPath);
                                        _objRunLoop = NSRunLoop.Current;
                                        objRunLoopReady.Set(); // runloop initialized

                                        while (_blnKeepRunning)
                                        {
                                            try
                                            {
                                                // Running in one-second slices lets the loop recheck
                                                // _blnKeepRunning, so the thread ends within about a
                                                // second after Dispose.
                                                _objRunLoop.RunUntil(NSDate.FromTimeIntervalSinceNow(1));
                                            }
                                            catch (Exception ex)
                                            {
                                                log.Error(string.Format("Exception in FSEvents runloop for {0}.", _strWatchPath), ex);
                                                if (error != null)
                                                    error(this, new EventArgs());
                                            }
                                        }

                                        // Cleared so that a later init starts a fresh thread.
                                        _objRunLoop = null;
                                    }
                                });

                                objRunLoopReady.WaitOne();
                            }
                        }
                    }
                    _objEventStream.ScheduleWithRunLoop(_objRunLoop);
                    _objEventStream.Start();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Failed to start up watcher
                ErrorReporter.report(LogCode._2001_COULD_NOT_START_FSWATCHER_MACOS,"Failed to start FSWatcher on macOS",ex);
            }
            return false;
        }

        /// <summary>
        /// Runs on the run loop thread. Each event is handled in its own try block, so one failing
        /// event raises error but does not drop the rest of the batch. Listeners are called only
        /// when at least one event was mapped.
        /// </summary>
        private void OnFSEventStreamEvents(object sender, FSEventStreamEventsArgs e)
        {
            try
            {
                System.Collections.Generic.List<IFilesystemEvent> lstReplicaFileSystemEvents = new System.Collections.Generic.List<IFilesystemEvent>();
                foreach (FSEvent objEvt in e.Events)
                {
                    try
                    {
                        if (!objEvt.Path.Contains(".fscheck.tmp")) //Fix possible open file issues - Not added by desktop client
                        {
                            IFilesystemEvent objNewFileSystemEvent = GetReplicaEventForFilesystemEvent(objEvt);
                            if (objNewFileSystemEvent != null)
                                lstReplicaFileSystemEvents.Add(objNewFileSystemEvent);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Exception occurred while creating ReplicaEvent for FilesystemEvent: ", ex);
                        if (error != null)
                            error(this, new EventArgs());
                    }
                }
                if (lstReplicaFileSystemEvents.Count > 0)
                {
                    if (filesChanged != null)
                        filesChanged(this, lstReplicaFileSystemEvents);
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception occurred when receiving events. Reporting Error.", ex);
                if (error != null)
                    error(this, new EventArgs());
            }
        }

        /// <summary>
        /// The first matching flag wins, and FSEvents can set several flags on one event:
        /// ItemCreated together with ItemModified yields New, not DataUpdated. A rename is resolved
        /// by checking the disk: if the path is gone it was the old name (Deleted), otherwise it is
        /// the new name. Flag sets matching none of these return null, which the caller skips.
        /// </summary>
        private IFilesystemEvent GetReplicaEventForFilesystemEvent(FSEvent pFilesystemEvent)
        {
            FSEventStreamEventFlags enmFlags = pFilesystemEvent.Flags;
            string strPath = pFilesystemEvent.Path;

            if (enmFlags.HasFlag(FSEventStreamEventFlags.ItemCreated))
                return new FilesystemEvent(GetRelativePath(strPath), pFilesystemEvent.Path, EVENTTYPE_NEW);

            if (enmFlags.HasFlag(FSEventStreamEventFlags.ItemRemoved))
                return new FilesystemEvent(GetRelativePath(strPath), pFilesystemEvent.Path, EVENTTYPE_DELETED);

            if (enmFlags.HasFlag(FSEventStreamEventFlags.ItemRenamed))
            {
                // This reads the disk when the callback runs, not when the rename happened.
                var blnExists = System.IO.File.Exists(pFilesystemEvent.Path) || System.IO.Directory.Exists(pFilesystemEvent.Path);
                if (!blnExists)
                    return new FilesystemEvent(GetRelativePath(strPath), pFilesystemEvent.Path, EVENTTYPE_DELETED);
                else
                {
                    // A renamed item that exists and has both inode metadata and extended
                    // attribute changes counts as a content update rather than a new item.
                    if (enmFlags.HasFlag(FSEventStreamEventFlags.ItemInodeMetaMod) && enmFlags.HasFlag(FSEventStreamEventFlags.ItemXattrMod))
                        return new FilesystemEvent(GetRelativePath(strPath), pFilesystemEvent.Path, EVENTTYPE_DATAUPDATED);
                    else
                        return new FilesystemEvent(GetRelativePath(strPath), pFilesystemEvent.Path, EVENTTYPE_NEW);
                }
                }

            // Metadata changes and ownership changes both map to PropertiesUpdated.
            if (enmFlags.HasFlag(FSEventStreamEventFlags.ItemInodeMetaMod))
                return new FilesystemEvent(GetRelativePath(strPath), pFilesystemEvent.Path, EVENTTYPE_PROPERTIESUPDATED);

            if (enmFlags.HasFlag(FSEventStreamEventFlags.ItemChangeOwner))
                return new FilesystemEvent(GetRelativePath(strPath), pFilesystemEvent.Path, EVENTTYPE_PROPERTIESUPDATED);

            // Contents edited in place carry only the modified flag.
            if (enmFlags.HasFlag(FSEventStreamEventFlags.ItemModified))
                return new FilesystemEvent(GetRelativePath(strPath), pFilesystemEvent.Path, EVENTTYPE_DATAUPDATED);
            /* Ignore the other one's for now */
            return null;
        }

        /// <summary>
        /// Example: with root "/Users/a/Sync", the path "/Users/a/Sync/docs/x.txt" loses 13
        /// characters, giving "/docs/x.txt", and then its leading slash, giving "docs/x.txt". With
        /// root "/", the path "/etc/x" becomes "etc/x". The root itself maps to "/". A path outside
        /// the root throws, and OnFSEventStreamEvents turns that into an error event for that one
        /// event.
        /// </summary>
        private string GetRelativePath(string pPath)
        {
            if (pPath.Equals(_strWatchPath))
                return "/";

            if (pPath.StartsWith(_strWatchPath))
            {
                string strRelativePath = pPath.Remove(0, _strWatchPath.Length);
                if (strRelativePath.StartsWith("/"))
                    strRelativePath = strRelativePath.Remove(0, 1);

                return strRelativePath;
            }

            throw new Exception("Path is not absolute, or not part of the watched directory");
        }

        /// <summary>
        /// FlushSync delivers pending events before returning. This needs a successful init and no
        /// Dispose since, because the stream field is null otherwise.
        /// </summary>
        public void Flush()
        {
            _objEventStream.FlushSync();
        }
        #endregion

        #region IDisposable Support
        private bool disposedValue;

        /// <summary>
        /// Unsubscribing before disposing the stream keeps later callbacks from reaching this
        /// instance. Clearing _blnKeepRunning lets the run loop thread exit on its next one-second
        /// check. disposedValue makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _blnKeepRunning = false;
                    if (_objEventStream != null)
                    {
                        _objEventStream.Events -= OnFSEventStreamEvents;
                        _objEventStream.Dispose();
                        _objEventStream = null;
                    }
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Nothing else in the class clears _blnKeepRunning, so the run loop thread keeps polling
        /// until this is called.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
