/*
 * Turns one XML analytics message into a list of detected objects. ParseMetadata loads the text
 * and registers the namespace prefixes that every XPath below uses. ParseObjectMetadata then walks
 * the first Frame, reads its time and scale, and builds one ObjectData per Object. Each object
 * goes through the plate, vehicle, face and body parsers and finally the Shape parser, all writing
 * into the same ObjectData. One BoundBoxHelper is shared by every object in the frame. Each kept
 * object is passed to the optional callback and then added to the returned list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Xml;

namespace SmartSearch.Plugin.Server.Metadata
{
    /// <summary>
    /// 'tt:VideoAnalytics'的 'Frame' 节点, 增加属性 scale, 用来表示坐标的缩放比例. 主要是兼容不同厂家的实现, 这个特有的属性解决坐标的统一问题.
    /// 
    /// <tt:VideoAnalytics>
    ///      <tt:Frame UtcTime="2025-07-28T09:14:57.960Z" scale="10000" DeviationTime="0">
    ///          <tt:Object ObjectId="7654492" GUID="20250728091457287000000275fa551" ObjPolicyStatus="InPolicy">
    ///              <tt:Appearance>
    ///                  <tt:Transformation>
    ///                      <tt:Translate x="52" y="115" distanceX="0" distanceY="0" />
    ///                      <tt:Scale x="1" y="1" distanceX="0" distanceY="0" />
    ///                 </tt:Transformation>
    ///                 <tt:Shape>
    ///                     <tt:BoundingBox left="7654" top="-9987" right="43274" bottom="-1102" />
    ///                     <tt:Polygon>
    ///                         <tt:Point x="7654" y="-9987" />
    ///                         <tt:Point x="43274" y="-9987" />
    ///                         <tt:Point x="43274" y="-1102" />
    ///                         <tt:Point x="7654" y="-1102" />
    ///                     </tt:Polygon>
    ///                     <tt:CenterOfGravity x="25464" y="-5544" />
    ///                     <tt:Extension>
    ///                         <tt:ShapeDescriptorExtension>
    ///                             <tt:ObjectType>Vehicle</tt:ObjectType>
    ///                         </tt:ShapeDescriptorExtension>
    ///                     </tt:Extension>
    ///                 </tt:Shape>
    ///                 <tt:Class>
    ///                     <tt:Type Likelihood="95.69031">Vehicle</tt:Type>
    ///                 </tt:Class>
    ///                 <tt:Clothing>
    ///                     <tt:Tops>
    ///                         <tt:Color>
    ///                             <tt:ColorCluster Likelihood="76.19695">
    ///                                 <tt:Color Likelihood="76.19695" ColorName="Blue" hue="0" saturation="0" luminance="0" />
    ///                             </tt:ColorCluster>
    ///                         </tt:Color>
    ///                     </tt:Tops>
    ///                     <tt:Bottoms>
    ///                         <tt:Color>
    ///                             <tt:ColorCluster Likelihood="59.662132">
    ///                                 <tt:Color Likelihood="59.662132" ColorName="Black" hue="0" saturation="0" luminance="0" />
    ///                             </tt:ColorCluster>
    ///                         </tt:Color>
    ///                     </tt:Bottoms>
    ///                 </tt:Clothing>
    ///                 <tt:Image>iVBORw0KGgoAAAANSdfkj9fsd==</tt:Image>
    ///             </tt:Appearance>
    ///             <tt:Behaviour>OutOfPolicyCausedByObject</tt:Behaviour>
    ///             <tt:Extension>
    ///                 <tns1:EventCode>ATM001</tns1:EventCode>
    ///                 <tns1:RelatedObjectIds>
    ///                     <wsnt:RelatedObjectId>7649863</wsnt:RelatedObjectId>
    ///                 </tns1:RelatedObjectIds>
    ///             </tt:Extension>
    ///         </tt:Object>
    ///     </tt:Frame>
    /// </tt:VideoAnalytics>
    /// </summary>
             
    public class MetadataParser
    {
        /// <summary>
        /// Callback signature used to hand each parsed object to a listener as soon as it is
        /// complete.
        /// </summary>
        public delegate void InvokeMetadata(ObjectData metadata);

        /// <summary>
        /// Optional listener; while it is null, objects are only collected into the returned list.
        /// </summary>
        private InvokeMetadata? _invokeMetadata = null;

        /// <summary>
        /// Replaces any earlier listener rather than adding to it, so only the last delegate set is
        /// called.
        /// </summary>
        public void SetInvokeMetadata(InvokeMetadata invokeMetadata)
        {
            _invokeMetadata = invokeMetadata;
        }

        /// <summary>
        /// Returns an empty list when the text is not well-formed XML, and also when the expected
        /// VideoAnalytics, Frame or Object nodes are missing. Exceptions other than XmlException
        /// are not caught here; for example, a malformed UtcTime attribute makes
        /// DateTimeOffset.Parse throw out of this method.
        /// </summary>
        public List<ObjectData> ParseMetadata(string data)
        {
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.LoadXml(data);
            }
            catch (System.Xml.XmlException)
            {
                // The server had problem decoding XML.
               
                return new List<ObjectData>();
            }
            // XPath matches on namespace URIs, not on the prefixes written in the message, so a
            // device may use any prefix as long as the URI is one of these. Every "tt:", "fc:" and
            // "bd:" path below depends on this registration.
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(xmlDoc.NameTable);
            namespaceManager.AddNamespace("tt", "http://www.onvif.org/ver10/schema");
            namespaceManager.AddNamespace("wsnt", "http://docs.oasis-open.org/wsn/b-2");
            namespaceManager.AddNamespace("tns1", "http://www.onvif.org/ver10/topics");
            namespaceManager.AddNamespace("fc", "http://www.onvif.org/ver20/analytics/humanface");
            namespaceManager.AddNamespace("bd", "http://www.onvif.org/ver20/analytics/humanbody");

            // After a successful LoadXml the document has a root element, which is why the
            // null-forgiving operator is used.
            XmlElement? root = xmlDoc.DocumentElement!;
            var metadatas = new List<ObjectData>();

            // The list is filled in place; it stays empty when nothing in the document qualifies.
            ParseObjectMetadata(root, namespaceManager, ref metadatas);

            return metadatas;
        }

        /// <summary>
        /// VideoAnalytics is looked up as a direct child of the root, so a message whose root
        /// element is VideoAnalytics itself yields no objects. Only the first Frame is read; any
        /// further frames in the same message are ignored.
        /// </summary>
        void ParseObjectMetadata(XmlElement root, XmlNamespaceManager namespaceManager, ref List<ObjectData> metadatas)
        {
            // 暂不支持解析扩展字段, 例如时间扩展 tt:Extension/tt:Time

            XmlNode? videoAnalyticsNode = root.SelectSingleNode("./tt:VideoAnalytics", namespaceManager);
            if (videoAnalyticsNode == null)
            {
                return;
            }
            // Only the first Frame under VideoAnalytics is used, as SelectSingleNode returns a
            // single match.
            XmlNode? frameNode = videoAnalyticsNode.SelectSingleNode("./tt:Frame", namespaceManager);
            if (frameNode == null)
            {
                return;
            }

            // scale attribute
            BoundBoxHelper boundBoxHelper = new BoundBoxHelper();
            // The frame-level scale is read first, so it is available to the helper even when an
            // object's Appearance carries none.
            boundBoxHelper.ExtractBoundingBoxScale(frameNode, namespaceManager);

            // utc
            DateTime dateTime = new DateTime();
            // Without UtcTime, dateTime stays at the default DateTime value. With it, for example
            // "2025-07-28T09:14:57.960Z", the value is converted to a UTC DateTime, and a string
            // without an offset is taken as UTC because of AssumeUniversal.
            var utc = frameNode.Attributes?.GetNamedItem("UtcTime")?.Value;
            if (utc != null)
            {
                dateTime = DateTimeOffset.Parse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).UtcDateTime;
            }

            // deviation time, as the frame's attribute or else as its SimpleItem
            string timeDelay = frameNode.Attributes?.GetNamedItem("DeviationTime")?.Value ?? GetSimpleItemValue(frameNode, "DeviationTime", namespaceManager);
            // A missing, empty or non-numeric value makes TryParse set analyticsTime to 0, which
            // later triggers the per-object lookup.
            uint.TryParse(timeDelay, out uint analyticsTime);

            // object
            XmlNodeList? childNodes = frameNode.SelectNodes("./tt:Object", namespaceManager);
            if (childNodes == null)
            {
                return;
            }
            // Each Object starts with a fresh ObjectData that carries the frame's time values.
            foreach (XmlNode xmlNode in childNodes)
            {
                ObjectData metadata = new ObjectData()
                {
                    analyticsTime = analyticsTime,
                    dateTime= dateTime
                };

                // id
                var objectId = xmlNode.Attributes?.GetNamedItem("ObjectId")?.Value;
                // Objects without an ObjectId, a GUID or an Appearance are skipped entirely: they
                // are neither reported to the listener nor added to the list.
                if (string.IsNullOrEmpty(objectId))
                {
                    continue;
                }
                metadata.objectId = objectId;

                // guid
                string? guid = xmlNode.Attributes?.GetNamedItem("GUID")?.Value;
                if (string.IsNullOrEmpty(guid))
                {
                    continue;
                }
                metadata.guid = guid;

                // parse appearance
                XmlNode? appearance = xmlNode.SelectSingleNode("./tt:Appearance", namespaceManager);
                if (appearance == null)
                {
                    continue;
                }

                // Called again for every object with its own Appearance, on the same helper
                // instance that was given the Frame.
                boundBoxHelper.ExtractBoundingBoxScale(appearance, namespaceManager); // 首选这个scale
                metadata.likelihood = GetLikelihood(appearance, namespaceManager);
                // The frame value wins whenever it is non-zero; only a zero value sends the lookup
                // to the object's Appearance/Data items.
                if (metadata.analyticsTime == 0)
                {
                    metadata.analyticsTime = GetDeviationTime(appearance, namespaceManager);
                }

                // Plate, vehicle, face and body parsers run in this order and each may set
                // objType, so a later parser overrides an earlier one. For example, an Appearance
                // with both VehicleInfo and HumanFace ends up as ObjType_Human.
                XmlNode? plateInfoNode = appearance.SelectSingleNode("./tt:LicensePlateInfo", namespaceManager);
                if (plateInfoNode != null)
                {
                    ParseLicensePlateInfo(plateInfoNode, namespaceManager,  boundBoxHelper, ref metadata);
                }

                XmlNode? vehicleInfoNode = appearance.SelectSingleNode("./tt:VehicleInfo", namespaceManager);
                if (vehicleInfoNode != null)
                {
                    ParseVehicleInfo(vehicleInfoNode, appearance, namespaceManager, boundBoxHelper, ref metadata);
                }

                XmlNode? humanFaceNode = appearance.SelectSingleNode("./tt:HumanFace", namespaceManager);
                if (humanFaceNode != null)
                {
                    ParseHumanFace(humanFaceNode, namespaceManager, ref metadata);
                }

                XmlNode? humanBodyNode = appearance.SelectSingleNode("./tt:HumanBody", namespaceManager);
                if (humanBodyNode != null)
                {
                    ParseHumanBody(humanBodyNode, namespaceManager, ref metadata);
                }

                // Item1 is the ImageRef text and Item2 the inline Image text; both are empty
                // strings when absent.
                var item = GetImageReferenceUrl(appearance, namespaceManager);
                metadata.imageUrl = item.Item1;
                metadata.image = item.Item2;

                // Shape is handled last because it routes its box by the objType that the earlier
                // parsers have set.
                XmlNode? shapeNode = appearance.SelectSingleNode("./tt:Shape", namespaceManager);
                if (shapeNode != null)
                {
                    ParseShapeInfo(shapeNode, namespaceManager, boundBoxHelper, ref metadata);
                }

                // 通知界面或其他订阅
                _invokeMetadata?.Invoke(metadata);

                // 不管Analytic有没有订阅, 都保存下来
                metadatas.Add(metadata);

            } // foreach
        }

        /// <summary>
        /// Scans the SimpleItem children in order and returns the Value of the first item whose
        /// Name contains the given text and that has a Value attribute. The match is by substring,
        /// so "DeviationTime" also matches a Name such as "XDeviationTime". Returns an empty string
        /// when nothing matches.
        /// </summary>
        string GetSimpleItemValue(XmlNode child, string name, XmlNamespaceManager namespaceManager)
        {
            XmlNodeList? simpleItemNodes = child.SelectNodes("./tt:SimpleItem", namespaceManager);
            if (simpleItemNodes == null)
            {
                return string.Empty;
            }

            foreach (XmlNode node in simpleItemNodes)
            {
                string? itemName = node.Attributes?.GetNamedItem("Name")?.Value;
                if (string.IsNullOrEmpty(itemName))
                {
                    continue;
                }
                // Items whose Name does not contain the search text are passed over, and so are
                // matches without a Value attribute.
                if (!itemName.Contains(name))
                {
                    continue;
                }
                if (name == "Is" && itemName.Substring(0, name.Length) != name) //IsVehicle|IsHuman|IsFace
                {
                    return "true";
                }
                string? value = node.Attributes?.GetNamedItem("Value")?.Value;
                if (value != null)
                {
                    return value;
                }
            }

            return string.Empty;
        }
        /// <summary>
        /// Reads DeviationTime from Appearance/Data/SimpleItem, matching the Name exactly. Only the
        /// first item with that name counts. A value of "" or "-" stops the scan, and a non-numeric
        /// or absent value fails TryParse; in every such case the result is 0.
        /// </summary>
        uint GetDeviationTime(XmlNode child, XmlNamespaceManager namespaceManager)
        {
            XmlNode? data = child.SelectSingleNode("./tt:Data", namespaceManager);
            if (data == null)
            {
                return 0;
            }
            XmlNodeList? simpleItemNodes = data.SelectNodes("./tt:SimpleItem", namespaceManager);
            if (simpleItemNodes == null)
            {
                return 0;
            }
            foreach (XmlNode node in simpleItemNodes)
            {
                // An XPath attribute step returns the attribute node, so Value is the attribute
                // text, or null when it is absent.
                string? value = node.SelectSingleNode("./@Name", namespaceManager)?.Value;
                if (value == "DeviationTime")
                {
                   string? text = node.SelectSingleNode("./@Value", namespaceManager)?.Value;
                    if (!IsValid(text))
                    {
                        break;
                    }
                    uint.TryParse(text, out uint time);
                    return time;
                }
            }
            return 0;
        }

        double GetLikelihood(XmlNode child, XmlNamespaceManager namespaceManager)
        {
            double likelihood = 0;
            XmlNode? classNode = child.SelectSingleNode("./tt:Class", namespaceManager);
            if (classNode == null)
            {
                return likelihood;
            }
            XmlNode? typeNode = classNode.SelectSingleNode("./tt:Type", namespaceManager);
            if (typeNode == null)
            {
                return likelihood;
            }

            // 大华,宇视 Likelihood是浮点小数, 海康的是整型, 海康还要额外注意: 存在检测到分类, 但是没有likelihood这个属性, 相当于传了不合法的XML. 即二者取一:  <tt:Type>Vehicle</tt:Type> 或者 <tt:Type Likelihood="95.69031">Vehicle</tt:Type>
            string? text = typeNode.SelectSingleNode("./@Likelihood", namespaceManager)?.Value;
            if (text == null)
            {
                return likelihood;
            }
            // TryParse reads the dot as the decimal point in any culture, and a failed parse leaves
            // likelihood at 0.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out likelihood))
            {
                // The cut-off is strictly greater than 1, so a percentage of exactly 1 is read as
                // a probability of 1.0 rather than 0.01.
                if (likelihood > 1)
                {
                    return likelihood / 100;
                }
            }
            return likelihood;
        }

        /// <summary>
        /// Fills the vehicle plate fields from LicensePlateInfo. Text fields are written only when
        /// they are neither empty nor "-", so earlier values survive otherwise. The box and both
        /// snapshot fields are always overwritten.
        /// </summary>
        void ParseLicensePlateInfo(XmlNode plateInfo, XmlNamespaceManager namespaceManager, BoundBoxHelper boxHelper, ref ObjectData metadata)
        {
            metadata.objType = ObjType.ObjType_Vehicle; // 有车牌的就一定是车辆

            // number
            XmlNode? plateNumberNode = plateInfo.SelectSingleNode("./tt:PlateNumber", namespaceManager);
            if (plateNumberNode != null)
            {
                var plateNumber = plateNumberNode.InnerText;
                if (IsValid(plateNumber))
                {
                    metadata.vehicle.plateNumber = plateNumber;
                }
            }

            // number type
            XmlNode? plateTypeNode = plateInfo.SelectSingleNode("./tt:PlateType", namespaceManager);
            if(plateTypeNode != null)
            {
                var type = plateTypeNode.InnerText;
                if (IsValid(type))
                {
                    // 协议支持: cn|us|uk.  厂家支持: Black|White|Visitor 黑牌, 白牌, 单位牌, 还不符合其他牌. 所以有如下自定义typeName:[Black, White, Visitor] + [others]
                    if (type.Contains("Black"))
                    {
                        // Checks are by substring in this order, so a type containing both "Black"
                        // and "White" becomes Black. Any other text leaves plateType unchanged.
                        metadata.vehicle.plateType = PlateType.PlateType_Black;
                    }
                    else if (type.Contains("White"))
                    {
                        metadata.vehicle.plateType = PlateType.PlateType_White;
                    }
                    else if (type.Contains("Visitor"))
                    {
                        metadata.vehicle.plateType = PlateType.PlateType_Visitor;
                    }
                    // others
                }
            }

            // country code
            XmlNode? countryCodeNode = plateInfo.SelectSingleNode("./tt:CountryCode", namespaceManager);
            if(countryCodeNode != null)
            {
                var countryCode = countryCodeNode.InnerText;
                if (IsValid(countryCode))
                {
                    metadata.vehicle.countryCode = countryCode;
                }
            }

            // color
            XmlNode? plateColorAttributeNode = plateInfo.SelectSingleNode("./tt:Color/@__anyAttribute", namespaceManager);
            // The plate color is taken from an attribute literally named __anyAttribute on the
            // Color element; other color encodings are not read.
            if (plateColorAttributeNode != null)
            {
                var color = plateColorAttributeNode.Value;
                if (IsValid(color))
                {
                    metadata.vehicle.plateColor = color;
                }
            }

            // bound
            // The box is always assigned, whatever the helper returns when the plate has no box.
            metadata.vehicle.plateBox = boxHelper.GetBoundingBox(plateInfo, namespaceManager);

            // snapshot
            var item = GetImageReferenceUrl(plateInfo, namespaceManager);
            metadata.vehicle.plateImageUrl = item.Item1;
            metadata.vehicle.plateImage = item.Item2;
        }
        /// <summary>
        /// Needs the Appearance node as well as VehicleInfo because the direction, speed and region
        /// pairs live in Appearance/Data, not inside VehicleInfo.
        /// </summary>
        void ParseVehicleInfo(XmlNode vehicleInfo, XmlNode appearance, XmlNamespaceManager namespaceManager, BoundBoxHelper boxHelper, ref ObjectData metadata)
        {
            metadata.objType = ObjType.ObjType_Vehicle; // 有车辆属性就一定是车辆

            // vehicle type
            XmlNode? typeNode = vehicleInfo.SelectSingleNode("./tt:Type", namespaceManager);
            if (typeNode != null)
            {
                var type = typeNode.InnerText;
                if (IsValid(type))
                {
                    metadata.vehicle.vehicleType = GetVehicleType(type);
                }
            }

            // brand
            XmlNode? brandNode = vehicleInfo.SelectSingleNode("./tt:Brand", namespaceManager);
            if(brandNode != null)
            {
                var brand = brandNode.InnerText;
                if (IsValid(brand))
                {
                    metadata.vehicle.brand = brand;
                }
            }

            // color
            XmlNode? vehicleColorAttributeNode = vehicleInfo.SelectSingleNode("./tt:Color/@__anyAttribute", namespaceManager);
            if (vehicleColorAttributeNode != null)
            {
                var color = vehicleColorAttributeNode.Value;
                if (IsValid(color))
                {
                    metadata.vehicle.vehicleColor = color;
                }
            }

            // bound
            metadata.vehicle.vehicleBox = boxHelper.GetBoundingBox(vehicleInfo, namespaceManager);

            // name-value pair
            XmlNode? dataNode = appearance.SelectSingleNode("./tt:Data", namespaceManager);
            // With no Data node there are no pairs to read, and the vehicle snapshot below is
            // still read.
            var simpleNodes=  dataNode?.SelectNodes("./tt:SimpleItem", namespaceManager);
            if(simpleNodes != null)
            {
                foreach(XmlNode node in simpleNodes)
                {
                    string? name = node.SelectSingleNode("./@Name", namespaceManager)?.Value;
                    // Only the values "Approach" and "Away" are mapped; "Unknown" or any other
                    // text leaves direction unchanged.
                    if(name == "VehicleDirection")  // 目前只在宇视车辆有.    Unknown | Approach | Away
                    {
                        string? dir = node.SelectSingleNode("./@Value", namespaceManager)?.Value;
                        if (IsValid(dir))
                        {
                            if (dir == "Approach")
                            {
                                metadata.vehicle.direction = VehicleDirection.VehicleDirection_Approach;
                            }
                            else if (dir == "Away")
                            {
                                metadata.vehicle.direction = VehicleDirection.VehicleDirection_Away;
                            }
                        }
                    }
                    else if (name == "VehicleSpeed")  // 宇视车辆 和 华为的非机动车 有.  speed 的单位: km/h|m/s|mile/h , 自定义可支持km/h|m/s|mile/h|mimute/s ,这个由开发方的系统来兼容, 协议从混乱走向统一.
                    {
                        // Speed is stored as the raw string, with no unit conversion or numeric
                        // check.
                        string? speed = node.SelectSingleNode("./@Value", namespaceManager)?.Value;
                        if (IsValid(speed))
                        {
                            metadata.vehicle.speed = speed;
                        }
                    }
                    else if(name == "DetectionRegion")  // 目前没有
                    {
                        string? region = node.SelectSingleNode("./@Value", namespaceManager)?.Value;
                        if (IsValid(region))
                        {
                            metadata.vehicle.region = region;
                        }
                    }
                }
            }

            // snapshot
            var item = GetImageReferenceUrl(vehicleInfo, namespaceManager);
            metadata.vehicle.vehicleImageUrl = item.Item1;
            metadata.vehicle.vehicleImage = item.Item2;
        }
        /// <summary>
        /// Sets objType to human, then fills the age, gender and accessory fields and the face
        /// snapshot; the snapshot fields are overwritten with empty strings when the face has no
        /// image.
        /// </summary>
        void ParseHumanFace(XmlNode child, XmlNamespaceManager namespaceManager, ref ObjectData metadata)
        {
            metadata.objType = ObjType.ObjType_Human; // 有人脸属性, 就一定是人

            ParseFaceAttributes(child, namespaceManager, ref metadata);

            // snapshot
            var item = GetImageReferenceUrl(child, namespaceManager);
            metadata.human.faceImageUrl = item.Item1;
            metadata.human.faceImage = item.Item2;
        }

        /// <summary>
        /// If there is no Clothing node, the colours are left unchanged and the body snapshot is
        /// still read.
        /// </summary>
        void ParseHumanBody(XmlNode child, XmlNamespaceManager namespaceManager, ref ObjectData metadata)
        {
            // Unlike the face parser, this reads its clothing elements only under the bd
            // namespace.
            metadata.objType = ObjType.ObjType_Human; // 有人体属性, 就一定是人

            // 解析 着装 颜色
            XmlNode? clothingNode = child.SelectSingleNode("./bd:Clothing", namespaceManager);
            if (clothingNode != null)
            {
                // Top and bottom colors go through the same helper, which writes straight into the
                // human fields through ref parameters.
                ParseBodyColor(clothingNode, namespaceManager, "./bd:Tops", ref metadata.human.topColorLikelihood, ref metadata.human.topColorName);
                ParseBodyColor(clothingNode, namespaceManager, "./bd:Bottoms", ref metadata.human.bottomColorLikelihood, ref metadata.human.bottomColorName);
            }

            // snapshot
            var item = GetImageReferenceUrl(child, namespaceManager);
            metadata.human.humanImageUrl = item.Item1;
            metadata.human.humanImage = item.Item2;
        }

        /// <summary>
        /// 最后处理Shape节点
        /// </summary>
        void ParseShapeInfo(XmlNode shape, XmlNamespaceManager namespaceManager, BoundBoxHelper boxHelper, ref ObjectData metadata)
        {
            // Extension/ShapeDescriptorExtension/ObjectType can set the type: "Vehicle" gives
            // vehicle, and "Human" or "Face" gives human. Any other value keeps the type decided
            // by the earlier parsers.
            XmlNode? extendNode = shape.SelectSingleNode("./tt:Extension", namespaceManager);
            if (extendNode != null)
             {
                XmlNode? shapeNode = extendNode.SelectSingleNode("./tt:ShapeDescriptorExtension", namespaceManager);
                if (shapeNode != null)
                {
                    XmlNode? typeNode = shapeNode.SelectSingleNode("./tt:ObjectType", namespaceManager);
                    if (typeNode != null && IsValid(typeNode.InnerText))
                    {
                        if (typeNode.InnerText == "Vehicle")
                        {
                            metadata.objType = ObjType.ObjType_Vehicle;
                        }
                        else if (typeNode.InnerText == "Human" || typeNode.InnerText == "Face")// 仪器的目标类型不靠谱, 要以区域类型为准: 是Face区域, 就该是人
                        {
                            metadata.objType = ObjType.ObjType_Human;
                        }
                    }
                }
             }
            // The shape box goes to the vehicle or human box according to the final objType,
            // replacing a vehicleBox already set from VehicleInfo. For any other objType the box
            // is read and then discarded.
            Rect bounds = boxHelper.GetBoundingBox(shape, namespaceManager);
            switch(metadata.objType)
            {
                case ObjType.ObjType_Vehicle:
                    metadata.vehicle.vehicleBox = bounds;
                    break;
                case ObjType.ObjType_Human:
                    metadata.human.humanBox = bounds;
                    break;
            }
        }

        /// <summary>
        /// Treats an empty string and a lone "-" as "no value"; every other string passes. Callers
        /// use it to keep the current field value when a device sends a placeholder.
        /// </summary>
        bool IsValid(string text)
        {
            if (text == string.Empty || text == "-")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a pair of (ImageRef text, Image text) read from direct children of the given
        /// node. Each part falls back to an empty string when its element is missing or holds "" or
        /// "-". Callers assign both parts unconditionally, so the fields they write are cleared
        /// when nothing is found.
        /// </summary>
        Tuple<string, string> GetImageReferenceUrl(XmlNode child, XmlNamespaceManager namespaceManager)
        {
            string url = string.Empty;
            string text = string.Empty;
            if(child == null)
            {
                return new Tuple<string, string>(url, text);
            }
            // Both children are read independently, so a node may yield a URL, inline image data,
            // both or neither.
            XmlNode? imageRef = child.SelectSingleNode("./tt:ImageRef", namespaceManager);
            if (imageRef != null)
            {
                if (IsValid(imageRef.InnerText))
                {
                    url = imageRef.InnerText;
                }
            }
            XmlNode? image = child.SelectSingleNode("./tt:Image", namespaceManager);
            if (image != null)
            {
                if (IsValid(image.InnerText))
                {
                    text = image.InnerText;
                }
            }

            return new Tuple<string, string>(url, text);
        }
        /// <summary>
        /// Each element, Age Min included, is looked up in the tt namespace first and then in fc.
        /// </summary>
        void ParseFaceAttributes(XmlNode child, XmlNamespaceManager namespaceManager, ref ObjectData metadata)
        {
            // age
            XmlNode? ageNode = child.SelectSingleNode("./tt:Age", namespaceManager);
            if (ageNode == null) // 有些设备厂家实现的 命名空间是 fc
            {
                ageNode = child.SelectSingleNode("./fc:Age", namespaceManager);
            }
            if(ageNode != null)
            {
                // Only the Min value of the age range is used, looked up under tt and then fc.
                XmlNode? minNode= ageNode.SelectSingleNode("./tt:Min", namespaceManager) ?? ageNode.SelectSingleNode("./fc:Min", namespaceManager);
                if(minNode != null)
                {
                    if (IsValid(minNode.InnerText))
                    {
                        int value;
                        if (int.TryParse(minNode.InnerText, out value) && minNode.InnerText != string.Empty)
                        {
                            // Min is mapped into bands: 0 to 12 Child, 13 to 17 Teenager, 18 to 39
                            // Adult, 40 to 59 Middle-aged, 60 and above Senior. For example, Min
                            // 25 gives "Adult" and Min 60 gives "Senior". A negative or
                            // non-integer Min leaves age unchanged.
                            if (value >= 0)
                            {
                                if (value <= 12)
                                {
                                    metadata.human.age = "Child";
                                }
                                else if (value <= 17)
                                {
                                    metadata.human.age = "Teenager";
                                }
                                else if (value <= 39)
                                {
                                    metadata.human.age = "Adult";
                                }
                                else if (value <= 59)
                                {
                                    metadata.human.age = "Middle-aged";
                                }
                                else
                                {
                                    metadata.human.age = "Senior";
                                }
                            }
                        }
                    }
                }
            }

            // gender
            XmlNode? genderNode = child.SelectSingleNode("./tt:Gender", namespaceManager);
            if(genderNode == null) // 有些设备厂家实现的 命名空间是 fc
            {
                genderNode = child.SelectSingleNode("./fc:Gender", namespaceManager);
            }
            if (genderNode != null)
            {
                if (IsValid(genderNode.InnerText))
                {
                    metadata.human.gender = genderNode.InnerText;
                }
            }

            // mask | hat | glasses
            XmlNode? accessoryNode = child.SelectSingleNode("./tt:Accessory", namespaceManager);
            if(accessoryNode == null) // 有些设备厂家实现的 命名空间是 fc
            {
                accessoryNode = child.SelectSingleNode("./fc:Accessory", namespaceManager);
            }
            if (accessoryNode != null)
            {
                // Each accessory is written even when its element is absent, in which case the
                // field becomes BoolType_None.
                metadata.human.mask = GetValue("Mask");
                metadata.human.hat = GetValue("Hat");
                metadata.human.glasses = GetValue("Opticals");

                // Local function that captures accessoryNode. It checks the element under tt then
                // fc, and its Wear child the same way. "true" and "false" are compared
                // case-insensitively, so "TRUE" gives BoolType_True. Any other text, or a missing
                // node, gives BoolType_None.
                BoolType GetValue(string xpath)
                {
                    BoolType value = BoolType.BoolType_None;
                    XmlNode? xmlNode = accessoryNode.SelectSingleNode("./tt:" + xpath, namespaceManager);
                    if (xmlNode == null)
                    {
                        xmlNode = accessoryNode.SelectSingleNode("./fc:" + xpath, namespaceManager); // 有些设备厂家实现的 命名空间是 fc
                    }
                    if (xmlNode != null)
                    {
                        XmlNode? wearNode= xmlNode.SelectSingleNode("./tt:Wear", namespaceManager);
                        if (wearNode == null) 
                        {
                            wearNode = xmlNode.SelectSingleNode("./fc:Wear", namespaceManager); // 有些设备厂家实现的 命名空间是 fc
                        }
                        if (wearNode != null && IsValid(wearNode.InnerText))
                        {
                            if (wearNode.InnerText.ToLower() == "true")
                            {
                                value = BoolType.BoolType_True;
                            }
                            else if (wearNode.InnerText.ToLower() == "false")
                            {
                                value = BoolType.BoolType_False;
                            }
                        }
                    }
                    return value;
                }
            }
        }

        /// <summary>
        /// Follows garment/Color/ColorCluster/Color and uses only the first cluster and its first
        /// color. The garment element is looked up with the given bd path, while the nested Color
        /// levels use tt. When no color node is found, both ref targets keep their values.
        /// </summary>
        void ParseBodyColor(XmlNode child, XmlNamespaceManager namespaceManager, string xpath, ref double likelihood, ref string name)
        {
            XmlNode? garmentNode = child.SelectSingleNode(xpath, namespaceManager);
            XmlNode? bodyColorNode= garmentNode?.SelectSingleNode("./tt:Color", namespaceManager)?.SelectSingleNode("./tt:ColorCluster", namespaceManager)?.SelectSingleNode("./tt:Color", namespaceManager);
            if (bodyColorNode == null)
            {
                return;
            }
            // No namespace manager is needed here, because unprefixed attributes have no
            // namespace.
            string? likelihoodValue = bodyColorNode.SelectSingleNode("./@Likelihood")?.Value;
            if (likelihoodValue != null)
            {
                // A failed parse makes TryParse write 0 into the likelihood field. Unlike
                // GetLikelihood, the value is stored as sent, so 76.19695 stays 76.19695 and is
                // not scaled to 0.76.
                double.TryParse(likelihoodValue, NumberStyles.Float, CultureInfo.InvariantCulture, out likelihood);
            }
            string? nameValue = bodyColorNode.SelectSingleNode("./@ColorName")?.Value;
            if (IsValid(nameValue))
            {
                name = nameValue;
            }
        }

        /// <summary>
        /// Maps the VehicleInfo type text to a VehicleType. Matching ignores case, so "SUV" and
        /// "suv" both give VehicleType_Suv. "fire engine" must contain the space. Any unlisted text
        /// falls back to the generic VehicleType_Vehicle.
        /// </summary>
        VehicleType GetVehicleType(string type)
        {
            switch (type.ToLower())
            {
                case "bicycle":
                    return VehicleType.VehicleType_Bicycle;
                case "motorcycle":
                    return VehicleType.VehicleType_Motorcycle;
                case "scooter":
                    return VehicleType.VehicleType_Scooter;
                case "ambulance":
                    return VehicleType.VehicleType_Ambulance;
                case "fire engine":
                    return VehicleType.VehicleType_FireEngine;
                case "suv":
                    return VehicleType.VehicleType_Suv;
                case "van":
                    return VehicleType.VehicleType_Van;
                case "bus":
                    return VehicleType.VehicleType_Bus;
                case "truck":
                    return VehicleType.VehicleType_Truck;
                case "car":
                    return VehicleType.VehicleType_Car;
                default:
                    return VehicleType.VehicleType_Vehicle;
            }
        }
    }
}
