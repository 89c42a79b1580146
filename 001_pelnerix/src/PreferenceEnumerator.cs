using log4net;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace pelnerix
{
    /// <summary>
    /// Edits a preference file made of user_pref("name", value); lines. The whole file is held in
    /// memory as a list of lines, and edits change only that list. The file on disk changes only in
    /// SaveChanges, which uses a temp file and a backup, or in WriteFile.
    /// </summary>
    public class PreferenceEnumerator : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private string FilePath;
        private FileStream PrefsStream;
        private StreamReader PrefsReader;
        private StreamWriter PrefsWriter;
        private string Name;
        private string BackupFilePath;
        private string TempFilePath;
        private int ReaderLineNum;
        private List<string> NewPrefsLines;
        private bool UnsavedChanges;

        private static string TempPostfix = ".pelnerix.temp";
        private static string BackupPostfix = ".pelnerix.backup";
        private static string PreferencePrefix = "user_pref(";
        private static string PreferencePostfix = ");";

        public PreferenceEnumerator(string prefsFilePath, string prefsName = "")
        {
            FilePath = Path.GetFullPath(prefsFilePath);
            Name = prefsName;
            // For C:\p\prefs.js the backup is C:\p\prefs.pelnerix.backup.js and the temp file is
            // C:\p\prefs.pelnerix.temp.js.
            BackupFilePath = Path.GetDirectoryName(FilePath) + "\\" + Path.GetFileNameWithoutExtension(FilePath) + BackupPostfix + Path.GetExtension(FilePath);
            TempFilePath = Path.GetDirectoryName(FilePath) + "\\" + Path.GetFileNameWithoutExtension(FilePath) + TempPostfix + Path.GetExtension(FilePath);
            // This handle stays open until Dispose or SaveChanges. FileShare.ReadWrite lets
            // WriteFile open its own truncating handle on the same file while this one is open.
            PrefsStream = new FileStream(FilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            PrefsWriter = new StreamWriter(PrefsStream);
            PrefsReader = new StreamReader(PrefsStream);
            // This reads to the end of the stream, which is why ReadFile seeks back to the start.
            NewPrefsLines = GetCurrentPreferenceLines();
        }

        public void Dispose()
        {
            this.PrefsStream.Close();
        }

        /// <summary>
        ///  This function returns the current preferences as strings, one per preference line
        /// </summary>
        /// <returns></returns>
        public List<string> GetCurrentPreferenceLines()
        {
            string line;
            List<string> lines = new List<string>();
            while ((line = PrefsReader.ReadLine()) != null)
            {
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// Reads the first line starting with user_pref(
        /// </summary>
        /// <returns></returns>
        public Preference GetFirstPreference()
        {
            // Resets the cursor so the walk starts again from the first line.
            ReaderLineNum = 0;
            return GetNextPreference();
        }

        /// <summary>
        /// Reads the next line, continuing form the last time we read it
        ///     if it starts with user_pref( it returns the preference
        /// </summary>
        /// <returns></returns>
        public Preference GetNextPreference()
        {
            Preference nextPref = null;
            //skip the first ReaderLineNum lines
            int lineNumber = ReaderLineNum;
            // ReaderLineNum counts every line consumed, including comments and invalid
            // preferences, so the next call resumes just after the one returned. For example, a
            // preference at index 3 leaves ReaderLineNum at 4. Returns null once no valid
            // preference remains.
            foreach (string line in NewPrefsLines.Skip(lineNumber))
            {
                ReaderLineNum += 1;
                if (line.StartsWith(PreferencePrefix))
                {
                    nextPref = GetPreference(line);
                    if (nextPref != null)
                        break;
                    else
                        log.Error(Name + ":Invalid preference, skipping.");
                }
            }
            return nextPref;
        }

        /// <summary>
        /// Inserts a preference line at the specified line number
        /// </summary>
        /// <param name="lineNum"></param>
        /// <param name="pref"></param>
        public void InsertPreference(int lineNum, Preference pref)
        {
            // lineNum is an index into the in-memory list. This does not set UnsavedChanges on its
            // own.
            NewPrefsLines.Insert(lineNum, pref.GetPreferenceLine());
        }

        /// <summary>
        /// Finds the preference, if it exists, replaces it with the new one
        /// </summary>
        /// <param name="pref"></param>
        /// <returns></returns>
        public bool ReplacePreference(Preference pref)
        {
            // do it manually
            for (var i = 0; i < NewPrefsLines.Count; i++)
            {
                if (NewPrefsLines[i].StartsWith(PreferencePrefix))
                {
                    // Matching is exact and case-sensitive, and only the first match is replaced.
                    if (GetPreference(NewPrefsLines[i])?.FullName == pref.FullName)
                    {
                        NewPrefsLines[i] = pref.GetPreferenceLine();
                        UnsavedChanges = true;
                        return true;
                    }
                }
            }
            return false;
        }

        public void Remove(Preference pref)
        {
            Preference currPref;
            // Walks backwards so RemoveAt does not shift the lines still to be visited. Every
            // case-insensitive match is removed. At an unparsable line it stops: matches below
            // that line are already gone, and those above it stay.
            for (var i = NewPrefsLines.Count - 1; i >= 0; i--)
            {
                if (NewPrefsLines[i].StartsWith(PreferencePrefix))
                {
                    currPref = GetPreference(NewPrefsLines[i]);
                    if (currPref == null)
                    {
                        log.Error(Name + ": invalid preference.");
                        return;
                    }
                    if (currPref.FullName.Equals(pref.FullName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        NewPrefsLines.RemoveAt(i);
                        UnsavedChanges = true;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces an exact match. Otherwise it inserts the new line right after the preference
        /// whose name shares the longest leading run of characters, so related settings stay
        /// together. Returns false both when it inserted and when a line failed to parse.
        /// </summary>
        public bool ReplaceIfPreference(Preference pref)
        {
            var found = false;
            var foundInsertAfterPosition = 0;
            var maxSameCharCount = 0;
            Preference currPref;
            // do it manually
            for (var i = 0; i < NewPrefsLines.Count; i++)
            {
                if (NewPrefsLines[i].StartsWith(PreferencePrefix))
                {
                    currPref = GetPreference(NewPrefsLines[i]);
                    if (currPref == null)
                    {
                        log.Error(Name + ": invalid preference.");
                        return false;
                    }
                    if (currPref.FullName == pref.FullName)
                    {
                        NewPrefsLines[i] = pref.GetPreferenceLine();
                        UnsavedChanges = true;
                        found = true;
                        break;
                    }
                    else
                    {
                        //no exact match, find the closest to a new preference that is in the same category
                        var jMax = Math.Min(pref.FullName.Count(), currPref.FullName.Count());
                        var j = 0;
                        //count how many first chars are equal
                        while (j < jMax)
                        {
                            if (pref.FullName[j] != currPref.FullName[j])
                                break;
                            j++;
                        }
                        // Using >= means ties go to the later line. Comparing a.b.c with a.b.d
                        // gives j = 4.
                        if (j >= maxSameCharCount)
                        {
                            maxSameCharCount = j;
                            foundInsertAfterPosition = i;
                        }
                    }
                }
            }
            if (!found)
            {
                // With no preference lines, the position stays 0 and the new line goes after the
                // file's first line, or is the only line of an empty file.
                NewPrefsLines.Insert(Math.Min(foundInsertAfterPosition + 1, NewPrefsLines.Count), pref.GetPreferenceLine());
                UnsavedChanges = true;
            }
            return found;
        }

        /// <summary>
        /// This function should be called to save all changes. We don't save on every call, because Firefox
        ///     tends to rewrite the prefs.js file upon closing, and that may break the changes made.
        /// </summary>
        public void SaveChanges()
        {
            if (!UnsavedChanges)
            {
                log.Error(Name + ": attempt to save preferences but no changes have been made.");
                return;
            }
            if (File.Exists(TempFilePath))
            {
                log.Error(Name + ": Error existing temp preferences found, deleting.");
                File.Delete(TempFilePath);
            }
            // The full new content is written to the temp file before the original is touched.
            using (StreamWriter NewPrefsWriter = new StreamWriter(TempFilePath))
            {
                foreach (string line in NewPrefsLines)
                {
                    NewPrefsWriter.WriteLine(line);
                }
            }
            if (File.Exists(BackupFilePath))
            {
                log.Debug(Name + ": overwriting preferences backup.");
                File.Delete(BackupFilePath);
            }
            // The handle was opened without FileShare.Delete, so File.Move would fail while it is
            // open. After this, ReadFile and WriteFile cannot be used on this instance.
            PrefsStream.Close();
            // File.Move does not overwrite, which is why the old backup is deleted first. The
            // original becomes the backup, then the temp file takes its name.
            File.Move(FilePath, BackupFilePath);
            File.Move(TempFilePath, FilePath);
            if (File.Exists(TempFilePath))
            {
                File.Delete(TempFilePath);
            }
        }

        /// <summary>
        /// Returns a string with the contents of the file
        /// </summary>
        /// <returns></returns>
        public string ReadFile()
        {
            PrefsStream.Seek(0, SeekOrigin.Begin);
            return PrefsReader.ReadToEnd();
        }

        /// <summary>
        /// This function takes a string we get from ReadFile, modifies it and gives it back to us to write with
        ///     this function.
        /// </summary>
        /// <param name="content"></param>
        public void WriteFile(string content)
        {
            // Truncates through a separate handle, then writes through the kept stream from
            // position 0. Closing PrefsWriter also closes PrefsStream, so the instance is finished
            // after this call.
            using (FileStream stream = new FileStream(FilePath, FileMode.Truncate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                stream.SetLength(0);
                stream.Close();
            }
            PrefsStream.Seek(0, SeekOrigin.Begin);
            PrefsWriter.Write(content);
            PrefsWriter.Close();
        }

        /// <summary>
        /// Accepts a preference line and extracts the Key and Value parts of it
        /// </summary>
        /// <param name="line">
        /// user_pref("preference.full.name", "value");
        /// </param>
        /// <returns>Preference object containing a preference full name, a value and whether it is quoted or not</returns>
        private Preference GetPreference(string line)
        {
            // The shortest accepted line is 15 characters: 10 for the prefix, 3 for x,x and 2 for
            // the postfix.
            if (!line.StartsWith(PreferencePrefix) || line.Count() < (PreferencePrefix + "x,x" + PreferencePostfix).Count())
            {
                log.Error(Name + ": Invalid preference format: " + line + ".");
                return null;
            }
            //strip the prefix
            line = line.Remove(0, PreferencePrefix.Count());
            //strip the postfix at the end
            line = line.Remove(line.Count() - PreferencePostfix.Count(), PreferencePostfix.Count());
            //split to a preference name and value
            string[] nameValuePair = line.Split(new string[] { "\", " }, StringSplitOptions.None);
            if (nameValuePair.Count() != 2)
            {
                log.Error(Name + ": Invalid preference format: " + line + ".");
                return null;
            }
            Preference pref = new Preference();
            //quoting decision is made based on the first character since there will never be a preference
            //  that shouldn't be quoted and starts with a quote and vice versa.
            pref.Quoted = nameValuePair[1].First() == '"';
            pref.FullName = nameValuePair[0];
            pref.Value = nameValuePair[1];
            System.Console.WriteLine(Name + " preference: " + pref.FullName);
            return pref;
        }
    }
}
