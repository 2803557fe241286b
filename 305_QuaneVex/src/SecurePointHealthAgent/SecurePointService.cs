/*
 * Holds a service's name, a running flag and an integer, all set by the constructor from three
 * strings.
 */
using System;

namespace SecurePointHealthAgent
{
    public class SecurePointService
    {
        private String name;
        private bool running;
        private int other;

        public String Name
        {
            get { return name; }
            set { name = value; }
        }

        public bool Running
        {
            get { return running; }
            set { running = value; }
        }

        public int Other
        {
            get { return other; }
            set { other = value; }
        }

        public SecurePointService(String name, String status, String other)
        {
            this.name = name;
            // Only the exact strings "1" or "UP" count as running; "up" or null give false.
            if (status == "1" || status == "UP")
            {
                this.running = true;
            }
            else
            {
                this.running = false;
            }
            // int.Parse throws on null or non-numeric text, so the constructor fails instead of
            // using a default.
            this.other = int.Parse(other);
        }
    }
}
