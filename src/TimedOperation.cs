/*
 * Holds a named operation with its start and end times, an optional description and a property
 * dictionary. The internal fields are read through public properties, and the dictionary is
 * created only when first asked for.
 */
using System;
using System.Collections;
// ReSharper disable UnusedMember.Global
namespace App.Licensing {
    internal sealed class TimedOperation {
        internal string description;
        internal DateTime startTime;
        internal DateTime endTime;
        internal string name;
        internal Hashtable properties;

        internal TimedOperation(string name, DateTime startTime, DateTime endTime) {
            this.name = name;
            this.startTime = startTime;
            this.endTime = endTime;
        }

        public string Description {
            get {
                return description;
            }
        }

        public DateTime StartTime {
            get {
                return startTime;
            }
        }

        public DateTime EndTime {
            get {
                return endTime;
            }
        }

        public string Name {
            get {
                return name;
            }
        }

        public System.Collections.IDictionary Properties {
            get {
                // The first read of Properties creates the table, so even a read-only caller
                // allocates one.
                if (properties == null) {
                    properties = new System.Collections.Hashtable();
                }
                return properties;
            }
        }

        internal bool HasProperties {
            get {
                // Reads the field, not Properties, so checking never creates the table; the result
                // is false when no table exists or it is empty.
                if (properties != null) {
                    return properties.Count > 0;
                }
                return false;
            }
        }

    }
}
