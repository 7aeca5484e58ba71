/*
 * Captures debug data for a board: Init reads a "SEEDS:" line from replay text, Base64-decodes and
 * decompresses it, and installs the "_nl_"-separated pieces as GemRandom.debugSeedArray. OnLog
 * writes that same line format into board history, so a dumped history can be fed back to Init.
 * OnEnter subscribes to console logs and the "copyHistory" event, and OnExit unsubscribes and
 * drops the board. OnLog uses board, so it only works between those two calls. Errors are only
 * recorded in history. Exceptions and the "debug" message also dump history to the clipboard and a
 * file, then shut the board down.
 */
using System;
using System.IO;
using UnityEngine;

using System.Collections.Generic;
using Garravel;
using Ionic.Zlib;


namespace Bubble
{
    public class BoardDebugger
    {
        iBoard board;

        public BoardDebugger(iBoard board)
        {
            this.board = board;
        }

        /// <summary>
        /// Substrings shared by all instances; any log containing one is treated as an exception,
        /// whatever its real type.
        /// </summary>
        public static List<string> logsToExceptions = new List<string>();

        public void Init(string replay)
        {
            if(!string.IsNullOrEmpty(replay))
            {
                var split = replay.Split("\n".ToCharArray());
                foreach(string s in split)
                {
                    string lookForPattern = "SEEDS:";
                    // The length check skips a line holding only the marker with no payload.
                    if(s.Length > lookForPattern.Length && s.Contains(lookForPattern))
                    {
                        string aux = s.Replace(lookForPattern, string.Empty);
                        aux = GZipStream.UncompressString(Convert.FromBase64String(aux));
                        var seedArray = aux.Split(new string[] { "_nl_" }, StringSplitOptions.RemoveEmptyEntries);
                        GemRandom.debugSeedArray = seedArray;
                        // Only the first matching line is used.
                        break;
                    }
                }
            }
        }

        public void OnEnter()
        {
            ConsoleLogPropagator.Register(OnLog);
            EvtBase<EvtDelegate>.Register("copyHistory", CopyHistoryToClipboard);
            board.graph.ValidateCycles();
        }

        public void OnExit()
        {
            ConsoleLogPropagator.Unregister(OnLog);
            EvtBase<EvtDelegate>.Unregister("copyHistory", CopyHistoryToClipboard);

            board = null;
        }

        void OnLog(string log, string stacktrace, LogType logtype)
        {
            foreach(string s in logsToExceptions)
            {
                if(log.Contains(s))
                {
                    logtype = LogType.Exception;
                    break;
                }
            }
            if(logtype == LogType.Error)
            {
                board.history.Push("ERROR:\n"+log+"\n"+stacktrace+"\n\n");
                return;
            }
            if(logtype == LogType.Exception)
            {
                // The seeds are pushed before the exception text, so the dump holds a line Init
                // can parse.
                board.history.Push("SEEDS:"+Convert.ToBase64String(GZipStream.CompressString(board.graph.random.debug.ToString()))+"\n");
                board.history.Push("EXCEPTION:\n"+log+"\n"+stacktrace+"\n\n");
                var err=board.history.ToClipboard();
                StoreToFile(err);

                MonoSingleton<ActionManager>.DestroyInstance();
                board.OnExit();
                // This is thrown only after the dump is saved and the board has exited.
                throw new Exception("Catched exception:/n"+err);
            }

            // Only an exact "debug" message matches; it runs the exception dump without throwing.
            if(log == "debug")
            {
                board.history.Push("SEEDS:"+Convert.ToBase64String(GZipStream.CompressString(board.graph.random.debug.ToString()))+"\n");
                var err=board.history.ToClipboard();
                StoreToFile(err);
                MonoSingleton<ActionManager>.DestroyInstance();
                board.OnExit();
                return;
            }


        }

        private string StoreToFile(string err)
        {
            string sPath = "";
            DateTime dtObject = DateTime.Now;
            char dirSeparatorChar = System.IO.Path.AltDirectorySeparatorChar;
            string separator = dirSeparatorChar.ToString();
            // The timestamp is precise to the second, so two dumps within one second share a name
            // and the later write replaces the earlier file.
            sPath   = Application.persistentDataPath + separator +"exception_"+ dtObject.ToString("yyyy_MM_dd_HH_mm_ss") + ".txt";
            try
            {
                System.IO.File.WriteAllText(sPath, err);
            }
            catch (Exception error)
            {
                // On failure the error message is returned in place of the path.
                sPath = (error).Message;
            }
            
            string screenshotPath = "exception_" + dtObject.ToString("yyyy_MM_dd_HH_mm_ss") + ".png";
            // On mobile the screenshot gets a bare file name; elsewhere it is put under
            // persistentDataPath.
            if (!Application.isMobilePlatform)
                screenshotPath = Application.persistentDataPath + separator + screenshotPath;
            
            Application.CaptureScreenshot(screenshotPath);
            return sPath;
        }

        void CopyHistoryToClipboard()
        {
            board.history.ToClipboard();
        }
    }
}
