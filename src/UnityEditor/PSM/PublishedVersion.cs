/*
 * Downloads two comma-separated tables over HTTP, one after the other, and builds a version-sorted
 * table of runtime entries that callers query for a given version. RequestPublishedInfo clears the
 * state and starts the first download. Its handler records each row as a Developer entry and
 * starts the second download, whose handler marks entries with a matching runtime as Submission
 * and then calls RequestsDone. RequestsDone sets the retrieved flag and invokes the caller's
 * callback. If a download cannot start, the chain jumps straight to RequestsDone, and a failed
 * transfer still reaches the next handler with an empty table, so the callback runs in both cases.
 * Handlers run on thread-pool threads, and queries report Pending or Unknown until the chain
 * finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace UnityEditor.PSM
{
    /// <summary>
    /// Result of GetSuggestedAction; Pending is returned only while no retrieval has finished.
    /// </summary>
    internal enum Action
    {
        Pending = 0,
        NoAction,
        MustUpdate,
        MustDowngrade,
        CanUpdate,
        MustUpdateOrDowngrade
    };

    /// <summary>
    /// Developer marks versions listed in the first table; Submission marks those whose runtime
    /// also appears in the master table.
    /// </summary>
    public enum Availability
    {
        Unknown = 0,
        Invalid,
        Developer,
        Submission
    };

    // Information about one PSM Runtime version
    internal struct RuntimeVersion
    {
        public string version;   // PSM version string
        public string runtime;   // Runtime version string
        public string appver;    // Application version string
        public string url;       // URL given for this version in the published table
        public Availability availability; // How widely this version is available
    };

    // Fetch and parse published runtime info from a server.
    internal class PublishedVersion
    {
        // Characteristics of the table -
        // columns separated by commas and rows by newlines, no quotes.
        private const string publishedCsv = "http://files.example/psm/published.csv";
        /// <summary>
        /// Each row of this table holds a runtime string and an application version string, as read
        /// by ParseMasterCsv.
        /// </summary>
        private const string masterCsv = "http://downloads.example/psm/publishing_utility/master.csv";

        /// <summary>
        /// Invoked once per RequestPublishedInfo call, with this instance, after both downloads
        /// have finished or failed.
        /// </summary>
        public delegate void DoneCallback(PublishedVersion state);

        // Sorted version of the list of PSM versions to runtime.
        // Key is PSM version and value is the runtime info for it.
        SortedList<string, RuntimeVersion> m_RuntimeVersions = new SortedList<string, RuntimeVersion>(new UnityVersionComparer());
        /// <summary>
        /// Set only by RequestsDone, which can run on a worker thread.
        /// </summary>
        bool m_RetrievedInfo = false;
        DoneCallback callback = null;

        /// <summary>
        /// Orders strings by their numeric parts rather than by text. For example, "5.0.10f1" sorts
        /// after "5.0.1f2" because the third numbers compare as 10 against 1.
        /// </summary>
        public class UnityVersionComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                // Split up versions by delimiters

                Regex r = new Regex(@"(\d+)\.(\d+)\.(\d+)(\w)(\d+)");
                // The match is not anchored, so the first matching run anywhere in the string is
                // used and surrounding text is ignored.
                Match mX = r.Match(x);
                Match mY = r.Match(y);

                // Falls back to alphabetical compare if either version doesn't match the format.
                if (!mX.Success || !mY.Success)
                    return x.CompareTo(y);

                // Groups come with the source at index 0 so dismiss it.
                if (mX.Groups.Count != 6 || mY.Groups.Count != 6)
                    return x.CompareTo(y);

                int comp;
                // Fields are compared in order: major, minor, patch, the letter, then the trailing
                // number. The first nonzero difference decides.
                if ((comp = IntegerDiff(mX.Groups[1], mY.Groups[1])) != 0)
                    return comp;
                if ((comp = IntegerDiff(mX.Groups[2], mY.Groups[2])) != 0)
                    return comp;
                if ((comp = IntegerDiff(mX.Groups[3], mY.Groups[3])) != 0)
                    return comp;
                // The letter is compared as text, so for example "5.0.0b3" sorts before "5.0.0f1".
                if ((comp = StringDiff(mX.Groups[4], mY.Groups[4])) != 0)
                    return comp;
                return IntegerDiff(mX.Groups[5], mY.Groups[5]);

            }

            private int IntegerDiff(Group a, Group b)
            {
                // Convert.ToInt32 throws an OverflowException for digit runs that do not fit in an
                // int.
                int i = Convert.ToInt32(a.Value);
                int j = Convert.ToInt32(b.Value);

                return i - j;
            }

            private int StringDiff(Group a, Group b)
            {
                return a.Value.CompareTo(b.Value);
            }
        }

        // Fetch and update the published version info from the server in the background.
        // The passed callback is invoked when the requests are done.
        public void RequestPublishedInfo(DoneCallback cb)
        {
            // Cleared first so that callers see Pending while a new fetch is running, and so that
            // the new tables replace the old entries.
            m_RetrievedInfo = false;
            m_RuntimeVersions.Clear();
            callback = cb;

            CsvRequest csvRequest = new CsvRequest();
            // If the download cannot even start, the chain is finished at once so that the
            // callback still fires.
            if (!csvRequest.DownloadCsv(publishedCsv, ParseUnityCsv))
            {
                RequestsDone();
            }
        }

        // Returns how the given version is available; Unknown if no info was retrieved,
        // Invalid if the version is not in the published list.
        public Availability GetStatus(string version)
        {
            // Unknown is also returned after a finished retrieval that produced no entries, such
            // as when both downloads failed.
            if (!m_RetrievedInfo || m_RuntimeVersions.Count == 0)
                return Availability.Unknown;
            if (!m_RuntimeVersions.ContainsKey(version))
                return Availability.Invalid;

            return m_RuntimeVersions[version].availability;
        }

        /// <summary>
        /// For a listed version, gives its predecessor as previous and the newest listed version as
        /// next. For an unlisted version, a binary search finds the neighbouring listed versions.
        /// With keys [1.0.0f1, 2.0.0f1, 3.0.0f1], version 2.5.0f1 yields MustUpdateOrDowngrade with
        /// previous 2.0.0f1 and next 3.0.0f1, version 0.5.0f1 yields MustUpdate with next 1.0.0f1,
        /// and version 4.0.0f1 yields MustDowngrade with previous 3.0.0f1.
        /// </summary>
        public Action GetSuggestedAction(string version, out string previous, out string next)
        {
            previous = next = string.Empty;

            if (!m_RetrievedInfo)
                return Action.Pending;

            if (m_RuntimeVersions.Count == 0)
                return Action.NoAction;

            if (m_RuntimeVersions.ContainsKey(version))
            {
                // The one we have is published 

                int index = m_RuntimeVersions.IndexOfKey(version);
                if (index > 0)
                    previous = m_RuntimeVersions.Values[index - 1].version;
                if (index != m_RuntimeVersions.Values.Count - 1)
                {
                    // Unlike previous, next is the last (newest) entry rather than the immediate
                    // successor.
                    next = m_RuntimeVersions.Values[m_RuntimeVersions.Values.Count - 1].version;
                    return Action.CanUpdate;
                }
                else
                {
                    return Action.NoAction;
                }
            }

            IList<string> versions = m_RuntimeVersions.Keys;
            UnityVersionComparer comparator = new UnityVersionComparer();
            int lower = 0;
            int upper = versions.Count;
            // The search keeps this invariant: keys before lower compare less than version, and
            // keys from lower + upper onward do not. For 2.5.0f1 against three keys, lower goes 0
            // → 2 while upper goes 3 → 1 → 0.
            while (upper > 0)
            {
                int half = upper / 2;
                int middle = lower + half;
                if (comparator.Compare(versions[middle], version) < 0)
                {
                    lower = middle + 1;
                    upper -= half + 1;
                }
                else
                {
                    upper = half;
                }
            }

            // This is the index of the first key not less than version, and it equals Count when
            // every key is less.
            int greaterIndex = lower;
            lower -= 1;
            if (lower < 0)
            {
                // Reached only when greaterIndex is 0; Count is at least 1 here, so the index is
                // valid.
                next = m_RuntimeVersions.Values[greaterIndex].version;
                return Action.MustUpdate;
            }

            if (lower == versions.Count - 1)
            {
                previous = m_RuntimeVersions.Values[lower].version;
                return Action.MustDowngrade;
            }

            previous = m_RuntimeVersions.Values[lower].version;
            next = m_RuntimeVersions.Values[greaterIndex].version;
            return Action.MustUpdateOrDowngrade;
        }

        /// <summary>
        /// Returns a default struct, with null strings and Unknown availability, before retrieval
        /// finishes or for an unlisted version.
        /// </summary>
        public RuntimeVersion GetInfo(string version)
        {
            if (!m_RetrievedInfo)
                return new RuntimeVersion();
            if (!m_RuntimeVersions.ContainsKey(version))
                return new RuntimeVersion();

            return m_RuntimeVersions[version];
        }

        /// <summary>
        /// Return published versions list
        /// </summary>
        public RuntimeVersion[] GetPublishedVersions()
        {
            // Returns a copy in comparer order, so later changes to the list do not affect the
            // caller's array.
            RuntimeVersion[] temp = new RuntimeVersion[m_RuntimeVersions.Count];
            m_RuntimeVersions.Values.CopyTo(temp, 0);
            return temp;
        }

        /// <summary>
        /// Skips rows with fewer than two cells, which includes blank lines because they split into
        /// one empty cell. A third cell, if present, becomes the url.
        /// </summary>
        private void ParseUnityCsv(CsvRequest request)
        {
            List<List<string>> table = request.GetTable();
            foreach (List<string> values in table)
            {
                if (values.Count < 2)
                    continue;
                string psmVersion = values[0];
                string runtime = values[1];
                // Keys are matched through the comparer, so two strings whose parsed version parts
                // match count as duplicates; in that case the first row wins.
                if (m_RuntimeVersions.ContainsKey(psmVersion))
                {
                    Console.WriteLine(string.Format("Error: PSM version '{0}' already defined.", psmVersion));
                    continue;
                }

                RuntimeVersion version = new RuntimeVersion();
                version.version = psmVersion;
                version.runtime = runtime;
                version.availability = Availability.Developer;
                if (values.Count > 2)
                    version.url = values[2];
                m_RuntimeVersions[psmVersion] = version;
            }

            // The master table is fetched only after this table is parsed, because its rows can
            // only mark runtimes already recorded here.
            request = new CsvRequest();
            if (!request.DownloadCsv(masterCsv, ParseMasterCsv))
            {
                RequestsDone();
            }
        }

        /// <summary>
        /// Every entry whose runtime string equals a master row's first cell receives that row's
        /// application version and becomes Submission. A runtime that appears in several rows ends
        /// with the value from the last such row.
        /// </summary>
        private void ParseMasterCsv(CsvRequest request)
        {
            List<List<string>> table = request.GetTable();
            foreach (List<string> values in table)
            {
                if (values.Count < 2)
                    continue;
                string runtime = values[0];
                string appVersion = values[1];
                // The matches are copied into a list first, because values are written back into
                // m_RuntimeVersions inside the loop.
                foreach (var original in m_RuntimeVersions.Select(kvp => kvp.Value).Where(value => value.runtime == runtime).ToList())
                {
                    // RuntimeVersion is a struct, so the copy is edited and stored back; changing
                    // the fields alone would leave the list unchanged.
                    var version = m_RuntimeVersions[original.version];
                    version.appver = appVersion;
                    version.availability = Availability.Submission;
                    m_RuntimeVersions[original.version] = version;
                }
            }
            RequestsDone();
        }

        /// <summary>
        /// Runs on the thread that finished the last download, or on the caller's thread when a
        /// download could not start.
        /// </summary>
        private void RequestsDone()
        {
            m_RetrievedInfo = true;
            if (callback != null)
                callback(this);
        }

        /// <summary>
        /// One instance per download. It holds the response stream, the read buffer, the text
        /// received so far and the parsed table.
        /// </summary>
        private class CsvRequest
        {
            public delegate void DoneCallback(CsvRequest request);

            private const int DefaultTimeout = 120 * 1000; // 2 minutes timeout
            private const int BufferSize = 1024;
            HttpWebRequest m_WebRequest;
            HttpWebResponse m_WebResponse;
            Stream m_StreamResponse;
            byte[] m_RawBuffer = new byte[BufferSize];
            System.Text.StringBuilder m_BufferedData = new System.Text.StringBuilder();
            List<List<string>> m_Table = new List<List<string>>();

            // Start the request for the URL.
            // Called in main thread, which then goes off and continues doing its own work.
            public bool DownloadCsv(string url, DoneCallback callback)
            {
                try
                {
                    m_WebRequest = WebRequest.Create(url) as HttpWebRequest;
                    // The callback is passed as the async state so that every read stage of
                    // RespCallback can retrieve it.
                    IAsyncResult ar = m_WebRequest.BeginGetResponse(new AsyncCallback(RespCallback), callback);
                    // If the response handle is not signalled within DefaultTimeout,
                    // TimeoutCallback aborts the request once. The abort then surfaces in
                    // RespCallback as a WebException.
                    System.Threading.ThreadPool.RegisterWaitForSingleObject(ar.AsyncWaitHandle, TimeoutCallback, m_WebRequest, DefaultTimeout, true);
                }
                catch (WebException e)
                {
                    System.Console.WriteLine("PSM Published version check failed : " + e.Status);
                    return false;
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("PSM Published version check error : " + e.Message);
                    return false;
                }
                return true;
            }

            // Process one chunk of data for the HTTP request. Done in worker thread.
            void RespCallback(IAsyncResult asynchronousResult)
            {
                // The first call completes the response and starts a read. Each later call
                // completes one read, appends it, and starts the next read with itself as the
                // callback, until a read returns zero bytes. Completion and errors both fall
                // through to the parse, the callback and the closing of the stream below.
                DoneCallback callback = (DoneCallback)asynchronousResult.AsyncState;

                try
                {
                    Stream streamResponse = null;
                    bool hasMoreData = true;
                    if (m_StreamResponse == null)
                    {
                        m_WebResponse = m_WebRequest.EndGetResponse(asynchronousResult) as HttpWebResponse;
                        streamResponse = m_WebResponse.GetResponseStream();
                        m_StreamResponse = streamResponse;
                    }
                    else
                    {
                        streamResponse = m_StreamResponse;
                        int read = streamResponse.EndRead(asynchronousResult);
                        hasMoreData = (read != 0);
                        if (hasMoreData)
                        {
                            // Each chunk is decoded as ASCII on its own, so bytes above 127 become
                            // '?'.
                            m_BufferedData.Append(System.Text.Encoding.ASCII.GetString(m_RawBuffer, 0, read));
                        }
                    }
                    if (hasMoreData)
                    {
                        streamResponse.BeginRead(m_RawBuffer, 0, m_RawBuffer.Length, new AsyncCallback(RespCallback), callback);
                        return;
                    }
                }
                catch (WebException e)
                {
                    System.Console.WriteLine("PSM Published version request failed : " + e.Status);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("PSM Published version request error : " + e.Message);
                }

                // Text of one character or less is ignored, leaving the table empty; the callback
                // below still runs.
                if (m_BufferedData.Length > 1)
                {
                    ConvertStringToTable(m_BufferedData.ToString());
                }
                if (callback != null)
                    callback(this);
                if (m_StreamResponse != null)
                    m_StreamResponse.Close();
            }

            // Called after a certain amount of time.
            private static void TimeoutCallback(object state, bool timedOut)
            {
                // timedOut is false when the response arrived in time, in which case nothing is
                // done.
                if (timedOut)
                {
                    HttpWebRequest request = state as HttpWebRequest;
                    if (request != null)
                    {
                        request.Abort();
                    }
                }
            }

            // Split string that represents a CSV table into rows and columns.
            // Rows are separated by new line characters. Columns by commas.
            private void ConvertStringToTable(string str)
            {
                // Trimming each row also removes '\r', so "a, b ,c\r\n" gives the row [a, b, c]
                // followed by a row with one empty cell, which the parsers skip.
                string[] splitRow = str.Split(new []{'\n'});
                foreach (string s in splitRow)
                {
                    string[] splitCol = s.Trim().Split(new []{','});
                    List<string> row = new List<string>();
                    foreach (string c in splitCol)
                    {
                        row.Add(c.Trim());
                    }
                    m_Table.Add(row);
                }
            }

            /// <summary>
            /// Returns the live list rather than a copy.
            /// </summary>
            public List<List<string>> GetTable()
            {
                return m_Table;
            }
        };
    }
}
