/*
 * Turns bounding boxes from namespaced metadata XML into rectangles, scaled by a factor read from
 * a Transformation/Scale element. ExtractBoundingBoxScale must run first on the same instance:
 * until it finds a Scale node, GetBoundingBox returns Rect.Empty. The scale stays in the instance
 * and applies to every later box.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Xml;

namespace SmartSearch.Plugin.Server.Metadata;

class BoundBoxHelper
{
    private double _scaleX;
    private double _scaleY;
    private bool _scaleAvailable;

    public void ExtractBoundingBoxScale(XmlNode node, XmlNamespaceManager namespaceManager)
    {
        XmlNode transformation = node.SelectSingleNode("./tt:Transformation", namespaceManager);
        if (transformation == null)
        {
            return;
        }

        XmlNode scaleNode = transformation.SelectSingleNode("./tt:Scale", namespaceManager);
        if (scaleNode == null)
        {
            return;
        }

        string attrX = scaleNode.Attributes?.GetNamedItem("x")?.Value;
        string attrY = scaleNode.Attributes?.GetNamedItem("y")?.Value;

        // A missing attribute keeps the previous factor, and one that fails to parse sets it to 0
        // because TryParse writes 0 on failure. The stored factor is half the absolute value.
        if (attrX != null && double.TryParse(attrX, NumberStyles.Float, CultureInfo.InvariantCulture, out _scaleX))
        {
            _scaleX = Math.Abs(_scaleX) / 2;
        }

        if (attrY != null && double.TryParse(attrY, NumberStyles.Float, CultureInfo.InvariantCulture, out _scaleY))
        {
            _scaleY = Math.Abs(_scaleY) / 2;
        }

        // Set as soon as the Scale node exists, even if neither attribute parsed.
        _scaleAvailable = true;
    }

    public Rect GetBoundingBox(XmlNode xmlNode, XmlNamespaceManager namespaceManager)
    {
        Rect box = Rect.Empty;
        
        // A coordinate that is absent stays -1, and one that fails to parse becomes 0.
        double left = -1;
        double top = -1;
        double right = -1;
        double bottom = -1;

        XmlNode boundingBox = xmlNode.SelectSingleNode("./tt:BoundingBox", namespaceManager);
        if (boundingBox != null)
        {
            string strLeft = boundingBox.Attributes?.GetNamedItem("left")?.Value;
            if (strLeft != null)
            {
                double.TryParse(strLeft, NumberStyles.Float, CultureInfo.InvariantCulture, out left);
            }

            string strTop = boundingBox.Attributes?.GetNamedItem("top")?.Value;
            if (strTop != null)
            {
                double.TryParse(strTop, NumberStyles.Float, CultureInfo.InvariantCulture, out top);
            }

            string strRight = boundingBox.Attributes?.GetNamedItem("right")?.Value;
            if (strRight != null)
            {
                double.TryParse(strRight, NumberStyles.Float, CultureInfo.InvariantCulture, out right);
            }

            string strBottom = boundingBox.Attributes?.GetNamedItem("bottom")?.Value;
            if (strBottom != null)
            {
                double.TryParse(strBottom, NumberStyles.Float, CultureInfo.InvariantCulture, out bottom);
            }
        }

        if (_scaleAvailable)
        {
            // Example: scale x 0.005 is stored as 0.0025, so left 100 and right 300 give X 0.25
            // and Width 0.5. If right ends below left, Width is negative and the Rect setter
            // throws ArgumentException.
            box = new Rect
            {
                X = left * _scaleX,
                Y = top * _scaleY,
                Width = (right-left) * _scaleX,
                Height = (bottom - top) * _scaleY
            };
        }

        return box;
    }
}
