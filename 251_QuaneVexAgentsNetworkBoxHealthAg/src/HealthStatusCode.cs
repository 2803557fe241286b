/// <summary>
/// Integer health states from 0 to 5; pending is the enum's default zero value.
/// </summary>
public enum HealthStatusCode : int
{
    pending = 0,
    ok = 1,
    nolink = 2,
    warning = 3,
    critical = 4,
    suppressed = 5,
}
