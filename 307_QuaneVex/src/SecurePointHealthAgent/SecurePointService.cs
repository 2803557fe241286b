/*
 * Holds one service entry: Running is true only for the exact strings "1" or "UP", and Other comes
 * from int.Parse, which throws on non-numeric text.
 */
namespace SecurePointHealthAgent
{
    public class SecurePointService
    {
        public string Name { get; set; }
        public bool Running { get; set; }
        public int Other { get; set; }

        public SecurePointService(string name, string status, string other)
        {
            this.Name = name;
            if (status == "1" || status == "UP")
            {
                this.Running = true;
            }
            else
            {
                this.Running = false;
            }
            this.Other = int.Parse(other);
        }
    }
}
