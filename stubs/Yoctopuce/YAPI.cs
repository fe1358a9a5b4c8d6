// Stand-in for Yoctopuce's library (yoctolib, not served by the package registry).
// Only the members the program calls: hubs are registered by URL, and a function is read from them over HTTP
// as GET {hub url}/api/{function id}.json; a hub that does not know the id answers 404.
using System.Net.Http;
using System.Text.Json;

public static class YAPI
{
    public const int SUCCESS = 0;
    public const int IO_ERROR = -8;

    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    internal static readonly List<string> Hubs = new();

    public static int RegisterHub(string url, ref string errmsg)
    {
        url = (url.Contains("://") ? url : "http://" + url).TrimEnd('/');
        try
        {
            Http.GetAsync(url + "/api.json").Result.Dispose();
        }
        catch (Exception ex)
        {
            errmsg = $"Hub {url} does not answer: {ex.GetBaseException().Message}";
            return IO_ERROR;
        }
        lock (Hubs)
        {
            if (!Hubs.Contains(url)) Hubs.Add(url);
        }
        return SUCCESS;
    }

    /// <summary>The function's JSON object from the first registered hub that knows it, else null.</summary>
    internal static JsonElement? ReadFunction(string id)
    {
        string[] hubs;
        lock (Hubs) hubs = Hubs.ToArray();
        foreach (var hub in hubs)
        {
            try
            {
                using var response = Http.GetAsync($"{hub}/api/{id}.json").Result;
                if (response.IsSuccessStatusCode)
                {
                    return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
                }
            }
            catch (Exception)
            {
                // hub gone: the function is not online there
            }
        }
        return null;
    }
}

public class YFunction
{
    private readonly string _id;

    protected YFunction(string id)
    {
        _id = id;
    }

    public bool isOnline()
    {
        return YAPI.ReadFunction(_id) != null;
    }

    protected JsonElement Read(string attribute)
    {
        var function = YAPI.ReadFunction(_id) ?? throw new InvalidOperationException($"{_id} is not online");
        return function.GetProperty(attribute);
    }
}

public class YAnButton : YFunction
{
    private YAnButton(string id) : base(id)
    {
    }

    public static YAnButton FindAnButton(string id)
    {
        return new YAnButton(id);
    }

    public int calibratedValue => Read("calibratedValue").GetInt32();
}

public class YLightSensor : YFunction
{
    private YLightSensor(string id) : base(id)
    {
    }

    public static YLightSensor FindLightSensor(string id)
    {
        return new YLightSensor(id);
    }

    public double currentValue => Read("currentValue").GetDouble();
}
