/*
 * Vehicle attributes of one detected object. Images start empty and boxes start as Rect.Empty for
 * ObjectData's fallbacks. Enum fields at their None value count as unknown in the merge and in the
 * attribute text.
 */
using System.Windows;

namespace SmartSearch.Plugin.Server.Metadata;

public class VehicleData
{
    public string plateColor;
    public Rect plateBox = Rect.Empty;
    public string plateImageUrl;
    public string plateImage = string.Empty;
    public string plateNumber;
    public string countryCode;
    public PlateType plateType;
    public string region;
    public string brand;
    public string speed;
    public string vehicleColor;
    public Rect vehicleBox = Rect.Empty;
    public string vehicleImageUrl;
    public string vehicleImage = string.Empty;
    public VehicleType vehicleType;
    public VehicleDirection direction;
}
