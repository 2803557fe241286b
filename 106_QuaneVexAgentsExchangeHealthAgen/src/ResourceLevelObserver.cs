/*
 * Holds an observer's name, paused flag and sub-status text as settable properties, each backed by
 * a field that starts empty or false.
 */
namespace QuaneVex.Agents.ExchangeHealthAgent
{
  class ResourceLevelObserver
  {
    public string Name { get => name; set => name = value; }
    public bool Paused { get => paused; set => paused = value; }
    public string SubStatus { get => subStatus; set => subStatus = value; }
    private string name = string.Empty;
    private bool paused = false;
    private string subStatus = string.Empty;
  }
}
