/*
 * Lists the units that have a data file in the metadata folder, leaving out those marked for
 * deletion, and keeps their connection times. Connect, Disconnect and DeletePending each read a
 * small text file, change it and write it back whole. They do this under one shared lock, so two
 * callers in this process cannot lose each other's writes. Disconnect only marks a unit, and its
 * files stay until DeletePending removes them.
 */
using EasyInvoiceSigning.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace GarveVex.Helper
{
    /// <summary>
    /// ConnectedAt is null when connected-units.txt has no line for the tax code, for example when
    /// a data file exists but Connect was never called for it.
    /// </summary>
    public class ConnectedUnit
    {
        public string TaxCode { get; set; }
        public DateTime? ConnectedAt { get; set; }
    }

    /// <summary>
    /// The units that have a data file in the metadata folder. Connection times are kept in
    /// connected-units.txt ("taxCode|dd/MM/yyyy HH:mm:ss" a line) and units waiting to be deleted
    /// in disconnected-units.txt (a tax code a line), so both survive a restart.
    /// </summary>
    public class ConnectedUnits
    {
        /// <summary>
        /// ReadTimes and WriteTimes both use this format with the invariant culture, so times
        /// survive a restart to the second, whatever the machine's culture.
        /// </summary>
        private const string TimeFormat = "dd/MM/yyyy HH:mm:ss";
        /// <summary>
        /// One static lock guards both text files for every method of this class.
        /// </summary>
        private static readonly object fileLock = new object();

        public static List<ConnectedUnit> GetAll()
        {
            lock (fileLock)
            {
                Dictionary<string, DateTime> times = ReadTimes();
                HashSet<string> pending = new HashSet<string>(ReadLines("disconnected-units.txt"));
                // A file named data_0101.txt yields the tax code 0101. The ordinal sort makes the
                // order the same on every machine.
                return Directory.GetFiles(FileUtils.GetMetadataPath(), "data_*.txt")
                    .Select(file => Path.GetFileNameWithoutExtension(file).Substring("data_".Length))
                    .Where(taxCode => !pending.Contains(taxCode))
                    .OrderBy(taxCode => taxCode, StringComparer.Ordinal)
                    .Select(taxCode => new ConnectedUnit
                    {
                        TaxCode = taxCode,
                        ConnectedAt = times.TryGetValue(taxCode, out DateTime time) ? time : (DateTime?)null
                    })
                    .ToList();
            }
        }

        /// <summary>
        /// Records the connection time now and lifts a pending disconnect.
        /// </summary>
        public static void Connect(string taxCode)
        {
            lock (fileLock)
            {
                Dictionary<string, DateTime> times = ReadTimes();
                // Reconnecting overwrites the earlier time instead of adding a second line for the
                // unit.
                times[taxCode] = DateTime.Now;
                WriteTimes(times);
                // Removing the tax code from the pending list makes GetAll list the unit again.
                WriteLines("disconnected-units.txt", ReadLines("disconnected-units.txt").Where(x => x != taxCode));
            }
        }

        public static void Disconnect(string taxCode)
        {
            lock (fileLock)
            {
                List<string> pending = ReadLines("disconnected-units.txt");
                // The check keeps each tax code in the pending file at most once.
                if (!pending.Contains(taxCode))
                {
                    pending.Add(taxCode);
                    WriteLines("disconnected-units.txt", pending);
                }
            }
        }

        public static bool IsDisconnected(string taxCode)
        {
            lock (fileLock)
            {
                // This is true only between Disconnect and the next DeletePending or Connect for
                // the unit.
                return ReadLines("disconnected-units.txt").Contains(taxCode);
            }
        }

        /// <summary>
        /// Deletes the files of the units waiting to be deleted, and their marks.
        /// </summary>
        public static void DeletePending()
        {
            lock (fileLock)
            {
                List<string> pending = ReadLines("disconnected-units.txt");
                // With nothing pending, the method returns early and neither file is rewritten.
                if (pending.Count == 0)
                    return;
                foreach (string taxCode in pending)
                {
                    foreach (string name in new[] { "data_", "status-sync_", "failure-sync_" })
                    {
                        // A unit may have no status or failure file. File.Delete does not throw
                        // for a file that does not exist.
                        File.Delete(Path.Combine(FileUtils.GetMetadataPath(), name + taxCode + ".txt"));
                    }
                }
                Dictionary<string, DateTime> times = ReadTimes();
                pending.ForEach(taxCode => times.Remove(taxCode));
                WriteTimes(times);
                WriteLines("disconnected-units.txt", new string[0]);
            }
        }

        private static Dictionary<string, DateTime> ReadTimes()
        {
            // Each line splits at '|' into tax code and time. A repeated tax code makes
            // ToDictionary throw, and a badly formed time makes ParseExact throw.
            return ReadLines("connected-units.txt")
                .Select(line => line.Split('|'))
                .ToDictionary(parts => parts[0], parts => DateTime.ParseExact(parts[1], TimeFormat, CultureInfo.InvariantCulture));
        }

        private static void WriteTimes(Dictionary<string, DateTime> times)
        {
            WriteLines("connected-units.txt", times.Select(x => x.Key + "|" + x.Value.ToString(TimeFormat, CultureInfo.InvariantCulture)));
        }

        private static List<string> ReadLines(string name)
        {
            string path = Path.Combine(FileUtils.GetMetadataPath(), name);
            // A missing file reads as an empty list, and blank lines are dropped.
            return File.Exists(path) ? File.ReadAllLines(path).Where(x => x.Length > 0).ToList() : new List<string>();
        }

        private static void WriteLines(string name, IEnumerable<string> lines)
        {
            // WriteAllLines replaces the whole file, creating it if needed.
            File.WriteAllLines(Path.Combine(FileUtils.GetMetadataPath(), name), lines);
        }
    }
}
