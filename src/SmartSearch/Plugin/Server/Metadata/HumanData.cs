/*
 * Person attributes of one detected object. Image strings start empty and boxes start as
 * Rect.Empty, which ObjectData tests when choosing between the whole-body and face values.
 */
using System.Windows;

namespace SmartSearch.Plugin.Server.Metadata;

public class HumanData
{
    public string age;
    public string gender;
    public BoolType mask;
    public BoolType hat;
    public BoolType glasses;
    public string faceImageUrl;
    public string faceImage = string.Empty;
    public Rect faceBox = Rect.Empty;
    public double topColorLikelihood;
    public string topColorName;
    public double bottomColorLikelihood;
    public string bottomColorName;
    public string humanImageUrl;
    public string humanImage = string.Empty;
    public Rect humanBox = Rect.Empty;
}
