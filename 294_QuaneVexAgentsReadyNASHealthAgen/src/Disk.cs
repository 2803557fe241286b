/*
 * Holds one disk's identity, position, state and temperature readings as plain settable values,
 * with no checks on what is stored. Every field starts as an empty string or zero, so a value that
 * is never assigned reads back as that default.
 */
using QuaneVex.DataTypes;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers;

namespace QuaneVex.Agents.ReadyNASHealthAgent
{
    class Disk
    {
        /// <summary>
        /// Backing fields for the public properties below. Each property reads and writes its field
        /// directly, with no conversion or range check.
        /// </summary>
        string id = string.Empty;
        int number = 0;
        string model = string.Empty;
        string diskInterface = string.Empty;
        int ataError = 0;
        long capacity = 0;
        string slotname = string.Empty;
        string serial = string.Empty;
        int channel = 0;
        string state = string.Empty;
        int temp = 0;

        public int Number { get { return number; } set { number = value; } }
        public string ID { get { return id; } set { id = value; } }
        public int AtaError { get { return ataError; } set { ataError = value; } }
        public long Capacity { get { return capacity; } set { capacity = value; } }
        public string Model { get { return model; } set { model = value; } }
        public string DiskInterface { get { return diskInterface; } set { diskInterface = value; } }
        public string Slotname { get { return slotname; } set { slotname = value; } }
        public string Serial { get { return serial; } set { serial = value; } }
        public int Channel { get { return channel; } set { channel = value; } }
        public string State { get { return state; } set { state = value; } }
        public int Temp { get { return temp; } set { temp = value; } }

        /// <summary>
        /// Fills only temperature, state, channel, model and number. ID, AtaError, Capacity,
        /// DiskInterface, Slotname and Serial keep their empty or zero defaults until they are set
        /// through their properties.
        /// </summary>
        public Disk(int temp, string state, int channel, string model, int number)
        {
            this.Model = model;
            this.Number = number;
            this.State = state;
            this.Temp = temp;
            this.Channel = channel;
        }
        /// <summary>
        /// Leaves every field at its default, so callers assign whichever properties they need
        /// afterwards.
        /// </summary>
        public Disk()
        {
        }
    }
}
