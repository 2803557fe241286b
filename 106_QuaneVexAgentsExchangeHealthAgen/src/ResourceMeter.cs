/*
 * Holds a meter's name, its current use as text and its pressure as an integer, with fields that
 * start as empty strings and zero.
 */
namespace QuaneVex.Agents.ExchangeHealthAgent
{
  class ResourceMeter
  {
    public string CurrentUse { get => currentUse; set => currentUse = value; }
    public int Pressure { get => pressure; set => pressure = value; }
    public string Name { get => name; set => name = value; }

    private string name = string.Empty;
    private string currentUse = string.Empty;
    private int pressure = 0;
  }
}
