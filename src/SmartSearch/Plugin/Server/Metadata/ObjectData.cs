/*
 * Holds one detected object, with a vehicle part and a person part, and merges successive reports
 * of it. The + operator folds a newer report into the older one. GetBoundingBox and GetObjectImage
 * pick the box and base64 image that represent the object for its type.
 */
using System;
using System.Windows;

namespace SmartSearch.Plugin.Server.Metadata;

public class ObjectData
{
    public string guid;
    public string imageUrl;
    public string image = string.Empty;
    public ObjType objType;
    public string objectId;
    public DateTime dateTime;
    public double likelihood;
    public uint analyticsTime;
    public VehicleData vehicle;
    public HumanData human;

    /// <summary>
    /// Both parts always exist after construction, so the merge and the pickers read their fields
    /// without null checks.
    /// </summary>
    public ObjectData()
    {
        vehicle = new VehicleData();
        human = new HumanData();
    }

    /// <summary>
    /// Null, empty and "-" count as no value, so the existing value is kept.
    /// </summary>
    private static void SetValue(ref string origin, string value)
    {
        if (value != null && value != string.Empty  && value != "-")
        {
            origin = value;
        }
    }
    
    /// <summary>
    /// Changes and returns pre itself rather than a new object. objType always takes next's value,
    /// strings take it when SetValue accepts it, enums take it unless it is None, and age whenever
    /// it is not null, even if empty. Each clothing colour keeps the name with the higher
    /// likelihood: pre 0.6 red against next 0.4 blue keeps red, and a tie keeps pre. guid,
    /// objectId, dateTime, likelihood, analyticsTime and the four boxes are never merged.
    /// </summary>
    public static ObjectData operator +(ObjectData pre, ObjectData next)
    {
        pre.objType = next.objType;
        SetValue(ref pre.vehicle.plateNumber, next.vehicle.plateNumber);
        if (next.vehicle.plateType != PlateType.PlateType_None)
        {
            pre.vehicle.plateType = next.vehicle.plateType;
        }
        SetValue(ref pre.vehicle.countryCode, next.vehicle.countryCode);
        SetValue(ref pre.vehicle.plateColor, next.vehicle.plateColor);
        SetValue(ref pre.vehicle.plateImageUrl, next.vehicle.plateImageUrl);
        SetValue(ref pre.vehicle.plateImage, next.vehicle.plateImage);
        SetValue(ref pre.vehicle.region, next.vehicle.region);
        SetValue(ref pre.vehicle.brand, next.vehicle.brand);
        SetValue(ref pre.vehicle.vehicleColor, next.vehicle.vehicleColor);
        if (next.vehicle.vehicleType != VehicleType.VehicleType_None)
        {
            pre.vehicle.vehicleType = next.vehicle.vehicleType;
        }
        if (next.vehicle.direction != VehicleDirection.VehicleDirection_None)
        {
            pre.vehicle.direction = next.vehicle.direction;
        }
        SetValue(ref pre.vehicle.speed, next.vehicle.speed);
        SetValue(ref pre.vehicle.vehicleImageUrl, next.vehicle.vehicleImageUrl);
        SetValue(ref pre.vehicle.vehicleImage, next.vehicle.vehicleImage);
        
        if (next.human.age != null)
        {
            pre.human.age = next.human.age;
        }
        SetValue(ref pre.human.gender, next.human.gender);
        if (next.human.mask != BoolType.BoolType_None)
        {
            pre.human.mask = next.human.mask;
        }
        if (next.human.hat != BoolType.BoolType_None)
        {
            pre.human.hat = next.human.hat;
        }
        if (next.human.glasses != BoolType.BoolType_None)
        {
            pre.human.glasses = next.human.glasses;
        }
        SetValue(ref pre.human.faceImageUrl, next.human.faceImageUrl);
        SetValue(ref pre.human.faceImage, next.human.faceImage);
        
        if (next.human.topColorLikelihood > pre.human.topColorLikelihood)
        {
            pre.human.topColorLikelihood = next.human.topColorLikelihood;
            pre.human.topColorName = next.human.topColorName;
        }
        if (next.human.bottomColorLikelihood > pre.human.bottomColorLikelihood)
        {
            pre.human.bottomColorLikelihood = next.human.bottomColorLikelihood;
            pre.human.bottomColorName = next.human.bottomColorName;
        }
        
        SetValue(ref pre.human.humanImageUrl, next.human.humanImageUrl);
        SetValue(ref pre.human.humanImage, next.human.humanImage);
        SetValue(ref pre.imageUrl, next.imageUrl);
        SetValue(ref pre.image, next.image);

        return pre;
    }
    
    /// <summary>
    /// A vehicle prefers its whole-vehicle box over the plate box, and a person prefers the body
    /// box over the face box; the fallback may itself be Rect.Empty. Other types get default(Rect),
    /// a zero rectangle at the origin, which is not Rect.Empty.
    /// </summary>
    public static Rect GetBoundingBox(ObjectData data)
    {
        if (data.objType == ObjType.ObjType_Vehicle)
        {
            if (data.vehicle.vehicleBox != Rect.Empty)
            {
                return data.vehicle.vehicleBox;
            }
            else
            {
                return data.vehicle.plateBox;
            }
        }
        else if (data.objType == ObjType.ObjType_Human)
        {
            if (data.human.humanBox != Rect.Empty)
            {
                return data.human.humanBox;
            }
            else
            {
                return data.human.faceBox;
            }
        }
        else
        {
            return default(Rect);
        }
    }
    
    /// <summary>
    /// Unlike the box choice, a vehicle prefers the plate image over the vehicle image. Only an
    /// empty string triggers the fallback, so a null image is returned as is; other types get an
    /// empty string.
    /// </summary>
    public static string GetObjectImage(ObjectData data)
    {
        if (data.objType == ObjType.ObjType_Vehicle)
        {
            if (data.vehicle.plateImage != string.Empty)
            {
                return data.vehicle.plateImage;
            }
            else
            {
                return data.vehicle.vehicleImage;
            }
        }
        else if (data.objType == ObjType.ObjType_Human)
        {
            if (data.human.humanImage != string.Empty)
            {
                return data.human.humanImage;
            }
            else
            {
                return data.human.faceImage;
            }
        }
        else
        {
            return string.Empty;
        }
    }
}
