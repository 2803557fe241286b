/*
 * Plain data holders filled by the API client: a bearer token with its expiry time, a PKCE
 * verifier and challenge pair, a vehicle with its parsed detail state and position, and a
 * coordinate pair that renders a map link. Vehicle creates its VehicleStateData and Location up
 * front, so the update code can write into them before any assignment. Number fields that start at
 * -1 keep that value when a reading could not be parsed.
 */
using System;
using System.Globalization;

/// <summary>
/// Login token
/// </summary>
public class LoginToken
{
    private string accessToken = string.Empty;
    /// <summary>
    /// doLogin treats the token as expired once DateTime.Now is later than this value. It is set to
    /// the local time at issue plus the server's expires_in seconds, and MinValue marks a token
    /// that never had an expiry set.
    /// </summary>
    private DateTime expiryDate = DateTime.MinValue;

    public string AccessToken
    {
        get
        {
            return accessToken;
        }
        set
        {
            accessToken = value;
        }
    }

    public DateTime ExpiryDate
    {
        get
        {
            return expiryDate;
        }
        set
        {
            expiryDate = value;
        }
    }
}

public class PKCEData
{
    /// <summary>
    /// Holds a random 43-character base64url string that is sent only in the final code exchange.
    /// Its SHA-256 hash, kept in code_challenge, goes into the authorize URL, so the server can
    /// match the two requests.
    /// </summary>
    private string code_verifier = string.Empty;
    private string code_challenge = string.Empty;

    public string Code_verifier
    {
        get
        {
            return code_verifier;
        }
        set
        {
            code_verifier = value;
        }
    }

    public string Code_challenge
    {
        get
        {
            return code_challenge;
        }
        set
        {
            code_challenge = value;
        }
    }
}
public class Vehicle
{
    /// <summary>
    /// Used as the path segment in the vehicle_data and wake_up requests; vehicleID holds a
    /// separate number read from the vehicle list.
    /// </summary>
    private long id = 0;
    private long vehicleID = 0;
    private string vin = string.Empty;
    private string displayName = string.Empty;
    /// <summary>
    /// Holds the raw state text from the vehicle list or a wake_up response; wakeUpAndUpdateVehicle
    /// keeps retrying until this reads "online".
    /// </summary>
    private string state = string.Empty;
    private bool inService = false;
    /// <summary>
    /// Starts non-null so a new Vehicle has a detail object before its first update;
    /// updateVehicleStateData replaces it with a fresh instance.
    /// </summary>
    private VehicleStateData detailedState = new VehicleStateData();
    private string softwareVersion = string.Empty;
    /// <summary>
    /// updateVehicleStateData writes Latitude and Longitude into this existing object instead of
    /// replacing it.
    /// </summary>
    private Location location = new Location();

    public long Id
    {
        get
        {
            return id;
        }
        set
        {
            id = value;
        }
    }

    public long VehicleID
    {
        get
        {
            return vehicleID;
        }
        set
        {
            vehicleID = value;
        }
    }

    public string Vin
    {
        get
        {
            return vin;
        }
        set
        {
            vin = value;
        }
    }

    public string DisplayName
    {
        get
        {
            return displayName;
        }
        set
        {
            displayName = value;
        }
    }

    public string State
    {
        get
        {
            return state;
        }
        set
        {
            state = value;
        }
    }

    public bool InService
    {
        get
        {
            return inService;
        }
        set
        {
            inService = value;
        }
    }

    public VehicleStateData DetailedState
    {
        get
        {
            return detailedState;
        }
        set
        {
            detailedState = value;
        }
    }

    public string SoftwareVersion
    {
        get
        {
            return softwareVersion;
        }
        set
        {
            softwareVersion = value;
        }
    }

    public Location Location
    {
        get
        {
            return location;
        }
        set
        {
            location = value;
        }
    }
}

public class VehicleStateData
{
    /// <summary>
    /// -1 means no reading. The update code parses speed and shift state inside their own try
    /// blocks, so a missing or non-integer value leaves -1.
    /// </summary>
    private int speed = -1;
    private int shiftState = -1;
    private int batteryLevel = -1;
    /// <summary>
    /// Kilometres, converted from the API's miles and rounded to one decimal; 100 miles becomes
    /// 160.9344 and is stored as 160.9.
    /// </summary>
    private double batteryRangeInKM = 0;
    private bool speedLimitMode = false;
    private double maxSpeedLimitKMH = 0;
    private bool isLocked = false;
    /// <summary>
    /// True only when all four window readings parse as 0. It stays false if any reading is nonzero
    /// or fails to parse.
    /// </summary>
    private bool allWindowsLocked = false;
    private double drivenKM = 0;

    public int Speed
    {
        get { return speed; }
        set
        { speed = value; }
    }

    public int ShiftState
    {
        get { return shiftState; }
        set
        {
            shiftState = value;
        }
    }


    public int BatteryLevel
    {
        get { return batteryLevel; }
        set
        {
            batteryLevel = value;
        }
    }

    public double BatteryRangeInKM
    {
        get { return batteryRangeInKM; }
        set { batteryRangeInKM = value; }
    }


    public bool SpeedLimitMode
    {
        get { return speedLimitMode; }
        set
        {
            speedLimitMode = value;
        }
    }

    public double MaxSpeedLimitKMH
    {
        get { return maxSpeedLimitKMH; }
        set { maxSpeedLimitKMH = value; }
    }


    public bool IsLocked
    {
        get { return isLocked; }
        set
        {
            isLocked = value;
        }
    }


    public bool AllWindowsLocked
    {
        get { return allWindowsLocked; }
        set { allWindowsLocked = value; }
    }

    public double DrivenKM
    {
        get { return drivenKM; }
        set { drivenKM = value; }
    }
}

public class Location
{
    private double latitude = 0.0;
    private double longitude = 0.0;

    public double Longitude
    {
        get { return longitude; }
        set { longitude = value; }
    }

    public double Latitude
    {
        get { return latitude; }
        set
        {
            latitude = value;
        }
    }

    public string MapsUrl
    {
        // Invariant culture forces a dot as the decimal separator, so the comma between the two
        // coordinates stays unambiguous; latitude 52.5 and longitude 13.4 give
        // q=52.500000,13.400000.
        get { return $"http://maps.google.com/maps?q={latitude.ToString("0.000000", CultureInfo.InvariantCulture)},{longitude.ToString("0.000000", CultureInfo.InvariantCulture)}"; }
    }
}
