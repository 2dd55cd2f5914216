/*
 * Keeps a license's usage count and elapsed minutes in a binary file. Every read rereads the file,
 * and every change writes it back at once. As a result, clients that use the same ProductKey see
 * each other's updates. ThreadCount and HandleCount come from the current process and are never
 * stored.
 */
using System.Diagnostics;
using System.IO;

namespace App.Licensing
{
    /// <summary>
    /// The usage counters of a license, kept in a small file beside the license file together
    /// with the id of the machine that started the record.
    /// </summary>
    internal sealed class RecordHeader
    {
        /// <summary>
        /// These fields hold only the last loaded or saved values, so each public member calls Load
        /// before it uses them.
        /// </summary>
        private int usageCount;
        private int elapsed;
        private string machineId;

        internal RecordHeader(ActivationClient owner)
        {
            Owner = owner;
        }

        internal ActivationClient Owner { get; set; }

        private string RecordPath
        {
            // For example, a ProductKey of app.lic gives app.lic.usage.
            get { return Owner.ProductKey + ".usage"; }
        }

        public int UsageCount
        {
            get
            {
                Load();
                return usageCount;
            }
        }

        /// <summary>
        /// Minutes of use so far.
        /// </summary>
        public int Elapsed
        {
            get
            {
                Load();
                return elapsed;
            }
            set
            {
                // Loading first keeps the stored count and machine id, so Save does not overwrite
                // them with stale values.
                Load();
                elapsed = value;
                Save();
            }
        }

        public bool IsShared
        {
            get
            {
                Load();
                // A missing file loads the current machine id, so a record that does not exist yet
                // is never shared.
                return machineId != Owner.GetMachineId();
            }
        }

        public int ThreadCount
        {
            get { return Process.GetCurrentProcess().Threads.Count; }
        }

        public int HandleCount
        {
            get { return Process.GetCurrentProcess().HandleCount; }
        }

        public void Update()
        {
            // Loading first keeps increments written by other clients: two Updates on a new record
            // give 1 and then 2.
            Load();
            usageCount++;
            Save();
        }

        /// <summary>
        /// Reset skips Load and claims the record for this machine by storing its current id.
        /// </summary>
        public void Reset()
        {
            usageCount = 0;
            elapsed = 0;
            machineId = Owner.GetMachineId();
            Save();
        }

        private void Load()
        {
            // The defaults stay in memory; nothing is written until a Save.
            if (!File.Exists(RecordPath))
            {
                usageCount = 0;
                elapsed = 0;
                machineId = Owner.GetMachineId();
                return;
            }
            using (BinaryReader reader = new BinaryReader(File.OpenRead(RecordPath)))
            {
                usageCount = reader.ReadInt32();
                elapsed = reader.ReadInt32();
                machineId = reader.ReadString();
            }
        }

        private void Save()
        {
            // File.Create truncates the file. The record is two Int32 values followed by a
            // length-prefixed string.
            using (BinaryWriter writer = new BinaryWriter(File.Create(RecordPath)))
            {
                writer.Write(usageCount);
                writer.Write(elapsed);
                writer.Write(machineId);
            }
        }
    }
}
