// Stands in for the Android device: runs the app here and takes a user's commands from standard
// input, one a line. Settings: TAPPRESENZA_API_BASE_ENDPOINT (the API), DEVICE_STATE_FILE,
// DEVICE_NETWORK=off, DEVICE_LOCATION_PERMISSION=denied, DEVICE_GPS="lat lon accuracy" (empty: none).
using DeviceHost;

using var phone = new Phone(PhoneSettings.FromEnvironment());
Console.WriteLine(Phone.Commands);
Console.Write(phone.Execute("show"));
while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    if (line.Trim().Length > 0)
        Console.Write(phone.Execute(line));
}
