/*
 * Builds the attribute-search filter panel for a report page. The panel holds a list of qualifying
 * cameras, rectangles drawn over each camera's thumbnail, and checked combo boxes of person or
 * vehicle attributes. GetFilterData collects all of these into a SearchReportFilterData, and
 * FilterData serializes it. Initialize loads the cameras first, then binds one view model per
 * combo box and subscribes to the SDK's entity add and remove events, which keep the camera list
 * sorted and in step. _mCameraList and CameraList.Items must hold the same cameras at the same
 * indices, because CameraList.SelectedIndex is used to index _mCameraList. Rectangles are kept per
 * camera Guid in pixel terms and are only turned into fractions of the overlay size when the
 * filter data is built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CheckedComboBox;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Workspace.Pages;

namespace SmartSearch.Plugin.Client
{
    /// <summary>
    /// Interaction logic for SearchPageFilter.xaml
    /// </summary>
    public partial class SearchPageFilter : ReportFilter
    {
        /// <summary>
        /// Corner where the current drag began, in ImageOverlay coordinates, and null while no drag
        /// is in progress. ImageMouseMove and ImageMouseUp do nothing unless both this and
        /// _mPreviewRect are set.
        /// </summary>
        private Point? _mStartPoint = null;
        /// <summary>
        /// Rectangle shown on the overlay while dragging. ImageMouseUp removes it, stores a copy
        /// instead, and sets this back to null.
        /// </summary>
        private Rectangle _mPreviewRect = null;
        /// <summary>
        /// Saved areas per camera Guid, in overlay pixel coordinates; the same Rectangle objects
        /// are shown on ImageOverlay when their camera is selected. A key can remain with an empty
        /// list after a clear or a removal, and GetAreas and UpdateCameraRegionShow treat such an
        /// entry as having no areas.
        /// </summary>
        private readonly Dictionary<Guid, List<Rectangle>> _mRectangles = new Dictionary<Guid, List<Rectangle>>();
        /// <summary>
        /// Cameras offered in CameraList, in the same order as CameraList.Items, so
        /// CameraList.SelectedIndex indexes this list directly. Kept sorted by ordinal name
        /// comparison on the initial load and on later additions.
        /// </summary>
        private readonly List<KeyValuePair<Guid, Camera>> _mCameraList = new List<KeyValuePair<Guid, Camera>>();

        protected override string FilterName => "Attribute Search";

        public SearchPageFilter()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills _mCameraList and CameraList from the cameras known to Workspace.Sdk once
        /// Common.Common.LoadCameras has completed. Configurations for all cameras are fetched in
        /// one call. A camera is added only if its row passes the manufacturer check and its Guid
        /// resolves to a Camera, so both lists grow together in sorted order.
        /// </summary>
        private async Task LoadCameras()
        {
            await Common.Common.LoadCameras(Workspace.Sdk);
            List<Camera> cameraList = Workspace.Sdk.GetEntities(EntityType.Camera).OfType<Camera>().ToList();
            // Ordinal comparison, the same one OnEntitiesAdded uses to find its insertion point,
            // so later inserts keep a consistent order. Example: "Cam10" sorts before "Cam2"
            // because '1' is less than '2'.
            cameraList.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            List<Guid> guids = cameraList.Select(c => c.Guid).ToList();
            // The returned DataTable is read through its Guid and Manufacturer columns below.
            DataTable tbl = await Common.Common.GetCameraConfigurations(Workspace.Sdk, guids);
            // The table's own row order is not relied on; rows are reordered by the position of
            // their Guid in guids. A row whose Guid is not in guids gets IndexOf -1 and so comes
            // first.
            foreach (DataRow row in tbl.Rows.Cast<DataRow>().OrderBy(r => guids.IndexOf((Guid)r["Guid"])))
            {
                Guid guid = (Guid)row["Guid"];
                // Only cameras whose manufacturer string contains "Torvonix" are offered for area
                // drawing. Rows are read in the sorted order of cameraList.
                if (row["Manufacturer"].ToString().Contains("Torvonix"))
                {
                    // A Guid that no longer resolves to a Camera is skipped rather than added, so
                    // no index gap opens between _mCameraList and CameraList.Items.
                    Camera camera = Workspace.Sdk.GetEntity(guid) as Camera;
                    if (camera != null)
                    {
                        _mCameraList.Add(new KeyValuePair<Guid, Camera>(camera.Guid, camera));
                        CameraList.Items.Add(camera.Name);
                    }
                }
            }
        }

        /// <summary>
        /// The caller cannot await this async void method. The combo box view models and the entity
        /// event subscriptions are set up only after LoadCameras completes. GetFilterData casts
        /// each combo box's DataContext to its view model, so it must not run before that point.
        /// </summary>
        protected override async void Initialize()
        {
            await LoadCameras();
            // Each combo box gets its own view model over a freshly built list. TopColor,
            // LowerColor, PlateColor and VehicleColor therefore all show the same colors but keep
            // separate selections.
            var colorList = new CheckedComboBoxViewModel<SimpleItem>
            {
                ItemsSource = GetColorList()
            };
            // PropertyChanged is handled whatever the property name, so any change the view model
            // reports ends in OnModified.
            colorList.PropertyChanged += OnComboboxCheckedChanged;
            TopColor.DataContext = colorList;
            var lowerColorList = new CheckedComboBoxViewModel<SimpleItem>
            {
                ItemsSource = GetColorList()
            };
            lowerColorList.PropertyChanged += OnComboboxCheckedChanged;
            LowerColor.DataContext = lowerColorList;
            var genderList = new CheckedComboBoxViewModel<SimpleItem>
            {
                ItemsSource = GetGenderList()
            };
            genderList.PropertyChanged += OnComboboxCheckedChanged;
            Gender.DataContext = genderList;
            var ageList = new CheckedComboBoxViewModel<SimpleItem>
            {
                ItemsSource = GetAgeList()
            };
            ageList.PropertyChanged += OnComboboxCheckedChanged;
            Age.DataContext = ageList;
            var countryList = new CheckedComboBoxViewModel<SimpleItem>
            {
                ItemsSource = GetCountryList()
            };
            countryList.PropertyChanged += OnComboboxCheckedChanged;
            Country.DataContext = countryList;
            var regionList = new CheckedComboBoxViewModel<SimpleItem>
            {
                ItemsSource = GetRegionList()
            };
            regionList.PropertyChanged += OnComboboxCheckedChanged;
            Region.DataContext = regionList;
            var directionList = new CheckedComboBoxViewModel<SimpleItem>
            {
                ItemsSource = GetDirectionList()
            };
            directionList.PropertyChanged += OnComboboxCheckedChanged;
            Direction.DataContext = directionList;
            var plateColorList = new CheckedComboBoxViewModel<SimpleItem>
            {
                ItemsSource = GetColorList()
            };
            plateColorList.PropertyChanged += OnComboboxCheckedChanged;
            PlateColor.DataContext = plateColorList;
            var plateTypeList = new CheckedComboBoxViewModel<SimpleItem>
            {
                ItemsSource = GetPlateTypeList()
            };
            plateTypeList.PropertyChanged += OnComboboxCheckedChanged;
            PlateType.DataContext = plateTypeList;
            var brandList = new CheckedComboBoxViewModel<SimpleItem>
            {
                ItemsSource = GetVehicleBrandList()
            };
            brandList.PropertyChanged += OnComboboxCheckedChanged;
            VehicleBrand.DataContext = brandList;
            var vehicleColorList = new CheckedComboBoxViewModel<SimpleItem>
            {
                ItemsSource = GetColorList()
            };
            vehicleColorList.PropertyChanged += OnComboboxCheckedChanged;
            VehicleColor.DataContext = vehicleColorList;
            var vehicleTypeList = new CheckedComboBoxViewModel<SimpleItem>
            {
                ItemsSource = GetVehicleTypeList()
            };
            vehicleTypeList.PropertyChanged += OnComboboxCheckedChanged;
            VehicleType.DataContext = vehicleTypeList;
            // Subscribed after the initial load. From here on, cameras added to or removed from
            // the SDK are merged into or taken out of _mCameraList and CameraList.
            Workspace.Sdk.EntitiesAdded += OnEntitiesAdded;
            Workspace.Sdk.EntitiesRemoved += OnEntitiesRemoved;
            // Reports the state once, after every combo box has its view model.
            OnModified();
        }

        /// <summary>
        /// Adds each new qualifying camera at its sorted position. Entities of other types are
        /// ignored, and each camera passes the same manufacturer check as in LoadCameras. There is
        /// no check for a Guid already in _mCameraList, so the same camera reported twice is
        /// inserted twice.
        /// </summary>
        private async void OnEntitiesAdded(object sender, EntitiesAddedEventArgs e)
        {
            foreach (var entityInfo in e.Entities)
            {
                if (entityInfo.EntityType != EntityType.Camera)
                {
                    continue;
                }
                // Configuration is requested for this camera alone. Awaiting here means the
                // cameras in one event are handled one after another.
                DataTable tbl = await Common.Common.GetCameraConfigurations(Workspace.Sdk, new List<Guid> { entityInfo.EntityGuid });
                foreach (DataRow row in tbl.Rows)
                {
                    Guid guid = (Guid)row["Guid"];
                    if (!row["Manufacturer"].ToString().Contains("Torvonix"))
                    {
                        continue;
                    }
                    Camera camera = Workspace.Sdk.GetEntity(guid) as Camera;
                    if (camera == null)
                    {
                        continue;
                    }
                    // Linear search for the first entry whose name is not less than the new name
                    // in ordinal order; -1 means the new name sorts after all of them and goes at
                    // the end. Example: names ["Alpha", "Gamma"] and new "Beta": "Beta" is greater
                    // than "Alpha" but not greater than "Gamma", so insertIndex is 1.
                    int insertIndex = -1;
                    for (int i = 0; i < _mCameraList.Count; i++)
                    {
                        if (string.CompareOrdinal(camera.Name, _mCameraList[i].Value.Name) <= 0)
                        {
                            insertIndex = i;
                            break;
                        }
                    }
                    // The data list is changed first, then the combo box at the same index, so
                    // both end with the camera at insertIndex.
                    KeyValuePair<Guid, Camera> newCamera = new KeyValuePair<Guid, Camera>(camera.Guid, camera);
                    if (insertIndex == -1)
                    {
                        _mCameraList.Add(newCamera);
                    }
                    else
                    {
                        _mCameraList.Insert(insertIndex, newCamera);
                    }
                    // The combo box is changed on the UI thread at the index used for
                    // _mCameraList, keeping the two lists aligned. Invoke is synchronous, so the
                    // closure runs before the loop moves on to the next row or entity.
                    Dispatcher.Invoke(() =>
                    {
                        if (insertIndex == -1)
                        {
                            CameraList.Items.Add(camera.Name);
                        }
                        else
                        {
                            CameraList.Items.Insert(insertIndex, camera.Name);
                        }
                        // When a camera arrives into an empty list it is selected, so the panel
                        // has a current camera without any user action.
                        if (CameraList.Items.Count == 1)
                        {
                            CameraList.SelectedIndex = 0;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Removes deleted cameras from both lists and empties their saved areas. Only camera-type
        /// entities are considered.
        /// </summary>
        private void OnEntitiesRemoved(object sender, EntitiesRemovedEventArgs e)
        {
            List<Guid> removedGuids = new List<Guid>();
            foreach (var entityInfo in e.Entities)
            {
                if (entityInfo.EntityType == EntityType.Camera)
                {
                    removedGuids.Add(entityInfo.EntityGuid);
                }
            }
            // Walks backwards so that RemoveAt(j) only shifts entries that have already been
            // checked. Example: with removed Guids at indices 1 and 3, index 3 is removed first,
            // and index 1 still points at the right entry.
            for (int j = _mCameraList.Count - 1; j >= 0; j--)
            {
                Guid guid = _mCameraList[j].Key;
                if (removedGuids.Contains(guid))
                {
                    _mCameraList.RemoveAt(j);
                    // The list is emptied but the key stays, which GetAreas and
                    // UpdateCameraRegionShow treat the same as having no areas.
                    if (_mRectangles.ContainsKey(guid))
                    {
                        _mRectangles[guid].Clear();
                    }
                    // Dispatcher.Invoke runs synchronously, so the closure sees the current j
                    // before the loop decrements it. CameraList.Items.RemoveAt(j) therefore
                    // removes the entry matching the one just taken from _mCameraList.
                    Dispatcher.Invoke(() =>
                    {
                        // Whether the removed camera was the selected one must be read before the
                        // item is removed, since removing an item can change SelectedIndex.
                        bool refresh = CameraList.SelectedIndex == j;
                        if (refresh)
                        {
                            ImagePic.Source = null;
                            ImageTips.Visibility = Visibility.Visible;
                        }
                        CameraList.Items.RemoveAt(j);
                        // If the selected camera went away and others remain, the first camera is
                        // selected in its place. Otherwise the picture stays cleared and the tip
                        // stays shown.
                        if (refresh && _mCameraList.Count > 0)
                        {
                            CameraList.SelectedIndex = 0;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Reevaluated from the controls on every read.
        /// </summary>
        protected override bool IsStateValid => StateValid();

        /// <summary>
        /// Reports invalid in one case only. That case is: object index 1 is chosen (GetFilterData
        /// treats it as vehicle), the speed flag is not at index 0, and the speed text is blank or
        /// whitespace. Example: vehicle with speed flag 2 and text "  " gives false; the same with
        /// text "60" gives true; any search at object index 0 gives true.
        /// </summary>
        private bool StateValid()
        {
            if (ObjCombobox.SelectedIndex != 1)
            {
                return true;
            }
            // speed filter
            if (SpeedFlag.SelectedIndex != 0 && !SpeedValue.Text.Trim().Any())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Built afresh from the current control state on every read; nothing is cached.
        /// </summary>
        protected override string FilterData => this.GetFilterData().Serialize();


        /// <summary>
        /// Converts saved rectangles into fractions of the overlay's current size, keyed by camera
        /// Guid. A camera whose list is empty produces no key, because the inner loop never runs
        /// for it. Every camera's rectangles are scaled by the same ActualWidth and ActualHeight,
        /// those of the overlay at the time of the call.
        /// </summary>
        private Dictionary<Guid, List<Rect>> GetAreas()
        {
            Dictionary<Guid, List<Rect>> areas = new Dictionary<Guid, List<Rect>>();
            foreach (var area in _mRectangles)
            {
                foreach (Rectangle rect in area.Value)
                {
                    // Example: on a 400 by 300 overlay, a rectangle at left 100 and top 60, with
                    // width 200 and height 150, becomes Rect(0.25, 0.2, 0.5, 0.5).
                    double left = Canvas.GetLeft(rect) / ImageOverlay.ActualWidth;
                    double top = Canvas.GetTop(rect) / ImageOverlay.ActualHeight;
                    double width = rect.Width / ImageOverlay.ActualWidth;
                    double height = rect.Height / ImageOverlay.ActualHeight;

                    // The first rectangle for a camera creates its list; later ones are appended.
                    if (areas.ContainsKey(area.Key))
                    {
                        areas[area.Key].Add(new Rect(left, top, width, height));
                    }
                    else
                    {
                        List<Rect> rectangles = new List<Rect> { new Rect(left, top, width, height) };
                        areas.Add(area.Key, rectangles);
                    }
                }
            }
            return areas;
        }

        /// <summary>
        /// Collects the areas, the snapshot flag and the attribute selections for the chosen object
        /// type into one SearchReportFilterData. Object index 0 fills the person fields and index 1
        /// the vehicle fields; any other index leaves only Areas and Snapshot set.
        /// </summary>
        private SearchReportFilterData GetFilterData()
        {
            SearchReportFilterData filterData = new SearchReportFilterData
            {
                Areas = GetAreas(),
            };
            // A null IsChecked, the indeterminate state of a check box, leaves the property
            // untouched.
            if (Snapshot.IsChecked != null)
            {
                filterData.Snapshot = (bool)Snapshot.IsChecked;
            }
            // Person fields are read only in this branch, so values left in the hidden vehicle
            // panel are not sent, and the reverse holds for the vehicle branch.
            if (ObjCombobox.SelectedIndex == 0)
            {
                filterData.ObjectType = Server.Metadata.ObjType.ObjType_Human;
                // Colors, gender and age are passed as the display names shown in the combo boxes,
                // not converted to enum values.
                foreach (var item in ((CheckedComboBoxViewModel<SimpleItem>)TopColor.DataContext).SelectedItems)
                {
                    filterData.TopColor.Add(item.Name);
                }
                foreach (var item in ((CheckedComboBoxViewModel<SimpleItem>)LowerColor.DataContext).SelectedItems)
                {
                    filterData.LowerColor.Add(item.Name);
                }
                if (Hat.IsChecked != null)
                {
                    filterData.Hat = (bool)Hat.IsChecked;
                }
                if (Glasses.IsChecked != null)
                {
                    filterData.Glasses = (bool)Glasses.IsChecked;
                }
                if (FaceMask.IsChecked != null)
                {
                    filterData.Mask = (bool)FaceMask.IsChecked;
                }
                foreach (var item in ((CheckedComboBoxViewModel<SimpleItem>)Gender.DataContext).SelectedItems)
                {
                    filterData.Gender.Add(item.Name);
                }
                foreach (var item in ((CheckedComboBoxViewModel<SimpleItem>)Age.DataContext).SelectedItems)
                {
                    filterData.Age.Add(item.Name);
                }
            }
            else if (ObjCombobox.SelectedIndex == 1)
            {
                filterData.ObjectType = Server.Metadata.ObjType.ObjType_Vehicle;
                foreach (var item in ((CheckedComboBoxViewModel<SimpleItem>)Country.DataContext).SelectedItems)
                {
                    filterData.Country.Add(item.Name);
                }
                foreach (var item in ((CheckedComboBoxViewModel<SimpleItem>)Region.DataContext).SelectedItems)
                {
                    filterData.Region.Add(item.Name);
                }
                // Direction names are mapped to enum values, and a name matching neither string
                // adds nothing.
                foreach (var item in ((CheckedComboBoxViewModel<SimpleItem>)Direction.DataContext).SelectedItems)
                {
                    if (item.Name == "Approach")
                    {
                        filterData.Direction.Add(Server.Metadata.VehicleDirection.VehicleDirection_Approach);
                    }
                    if (item.Name == "Away")
                    {
                        filterData.Direction.Add(Server.Metadata.VehicleDirection.VehicleDirection_Away);
                    }
                }
                // The plate text is trimmed, so an empty or blank box gives an empty string.
                filterData.Plate = LicensePlate.Text.Trim();
                foreach (var item in ((CheckedComboBoxViewModel<SimpleItem>)PlateColor.DataContext).SelectedItems)
                {
                    filterData.PlateColor.Add(item.Name);
                }
                // Plate types are mapped from their display names. These strings must match those
                // in GetPlateTypeList exactly, or the selection is dropped.
                foreach (var item in ((CheckedComboBoxViewModel<SimpleItem>)PlateType.DataContext).SelectedItems)
                {
                    if (item.Name == "Black List")
                    {
                        filterData.PlateType.Add(Server.Metadata.PlateType.PlateType_Black);
                    }
                    else if (item.Name == "White List")
                    {
                        filterData.PlateType.Add(Server.Metadata.PlateType.PlateType_White);
                    }
                    else if (item.Name == "Visitor")
                    {
                        filterData.PlateType.Add(Server.Metadata.PlateType.PlateType_Visitor);
                    }
                }
                // Speed always receives two entries: first the speed flag's selected index, then
                // the speed value. Example: flag index 2 with text "60" gives [2, 60]. With empty
                // or unparsable text, uint.Parse throws and the catch adds 0, giving [2, 0].
                filterData.Speed.Add((uint)SpeedFlag.SelectedIndex);
                try
                {
                    uint value = uint.Parse(SpeedValue.Text);
                    filterData.Speed.Add(value);
                }
                catch
                {
                    filterData.Speed.Add(0);
                }
                foreach (var item in ((CheckedComboBoxViewModel<SimpleItem>)VehicleBrand.DataContext).SelectedItems)
                {
                    filterData.Brand.Add(item.Name);
                }
                foreach (var item in ((CheckedComboBoxViewModel<SimpleItem>)VehicleColor.DataContext).SelectedItems)
                {
                    filterData.VehicleColor.Add(item.Name);
                }
                // Vehicle types are matched against the same strings that GetVehicleTypeList
                // produces, and a name that matches none of them adds nothing.
                foreach (var item in ((CheckedComboBoxViewModel<SimpleItem>)VehicleType.DataContext).SelectedItems)
                {
                    if (item.Name == "Ambulance")
                    {
                        filterData.VehicleType.Add(Server.Metadata.VehicleType.VehicleType_Ambulance);
                    }
                    else if (item.Name == "Bicycle")
                    {
                        filterData.VehicleType.Add(Server.Metadata.VehicleType.VehicleType_Bicycle);
                    }
                    else if (item.Name == "Bus")
                    {
                        filterData.VehicleType.Add(Server.Metadata.VehicleType.VehicleType_Bus);
                    }
                    else if (item.Name == "Car")
                    {
                        filterData.VehicleType.Add(Server.Metadata.VehicleType.VehicleType_Car);
                    }
                    else if (item.Name == "Fire engine")
                    {
                        filterData.VehicleType.Add(Server.Metadata.VehicleType.VehicleType_FireEngine);
                    }
                    else if (item.Name == "Motorcycle")
                    {
                        filterData.VehicleType.Add(Server.Metadata.VehicleType.VehicleType_Motorcycle);
                    }
                    else if (item.Name == "Scooter")
                    {
                        filterData.VehicleType.Add(Server.Metadata.VehicleType.VehicleType_Scooter);
                    }
                    else if (item.Name == "SUV")
                    {
                        filterData.VehicleType.Add(Server.Metadata.VehicleType.VehicleType_Suv);
                    }
                    else if (item.Name == "Truck")
                    {
                        filterData.VehicleType.Add(Server.Metadata.VehicleType.VehicleType_Truck);
                    }
                    else if (item.Name == "Van")
                    {
                        filterData.VehicleType.Add(Server.Metadata.VehicleType.VehicleType_Van);
                    }
                }
            }
            return filterData;
        }

        /// <summary>
        /// Returns a new list on each call, so every color combo box gets its own SimpleItem
        /// objects. The Name strings are sent unchanged as filter values.
        /// </summary>
        private List<SimpleItem> GetColorList()
        {
            return new List<SimpleItem>
            {
                new SimpleItem { Name = "Black"},
                new SimpleItem { Name = "Blue"},
                new SimpleItem { Name = "Brown"},
                new SimpleItem { Name = "Gray"},
                new SimpleItem { Name = "Green"},
                new SimpleItem { Name = "Orange"},
                new SimpleItem { Name = "Purple"},
                new SimpleItem { Name = "Red"},
                new SimpleItem { Name = "White"},
                new SimpleItem { Name = "Yellow"},
            };
        }

        /// <summary>
        /// These Name strings are sent unchanged by GetFilterData as the gender filter values.
        /// </summary>
        private List<SimpleItem> GetGenderList()
        {
            return new List<SimpleItem>
            {
                new SimpleItem { Name = "Female"},
                new SimpleItem { Name = "Male"},
            };
        }

        /// <summary>
        /// These Name strings are sent unchanged by GetFilterData as the age filter values.
        /// </summary>
        private List<SimpleItem> GetAgeList()
        {
            return new List<SimpleItem>
            {
                new SimpleItem { Name = "Child"},
                new SimpleItem { Name = "Teenager"},
                new SimpleItem { Name = "Adult"},
                new SimpleItem { Name = "Middle-aged"},
                new SimpleItem { Name = "Senior"},
            };
        }

        /// <summary>
        /// Region names are plain strings and are sent unchanged, not parsed as numbers.
        /// </summary>
        private List<SimpleItem> GetRegionList()
        {
            return new List<SimpleItem>
            {
                new SimpleItem { Name = "1"},
                new SimpleItem { Name = "2"},
                new SimpleItem { Name = "3"},
                new SimpleItem { Name = "4"},
            };
        }

        /// <summary>
        /// GetFilterData compares these names literally to pick a VehicleDirection, so renaming one
        /// here means changing that comparison too.
        /// </summary>
        private List<SimpleItem> GetDirectionList()
        {
            return new List<SimpleItem>
            {
                new SimpleItem { Name = "Approach"},
                new SimpleItem { Name = "Away"},
            };
        }

        /// <summary>
        /// These Name strings are sent unchanged by GetFilterData as the country filter values; the
        /// list shows them in this order.
        /// </summary>
        private List<SimpleItem> GetCountryList()
        {
            return new List<SimpleItem>
            {
                new SimpleItem { Name = "AFG" },
                new SimpleItem { Name = "ALA" },
                new SimpleItem { Name = "ALB" },
                new SimpleItem { Name = "DZA" },
                new SimpleItem { Name = "ASM" },
                new SimpleItem { Name = "AND" },
                new SimpleItem { Name = "AGO" },
                new SimpleItem { Name = "AIA" },
                new SimpleItem { Name = "ATA" },
                new SimpleItem { Name = "ATG" },
                new SimpleItem { Name = "ARG" },
                new SimpleItem { Name = "ARM" },
                new SimpleItem { Name = "ABW" },
                new SimpleItem { Name = "AUS" },
                new SimpleItem { Name = "AUT" },
                new SimpleItem { Name = "AZE" },
                new SimpleItem { Name = "BHS" },
                new SimpleItem { Name = "BHR" },
                new SimpleItem { Name = "BGD" },
                new SimpleItem { Name = "BRB" },
                new SimpleItem { Name = "BLR" },
                new SimpleItem { Name = "BEL" },
                new SimpleItem { Name = "BLZ" },
                new SimpleItem { Name = "BEN" },
                new SimpleItem { Name = "BMU" },
                new SimpleItem { Name = "BTN" },
                new SimpleItem { Name = "BOL" },
                new SimpleItem { Name = "BIH" },
                new SimpleItem { Name = "BWA" },
                new SimpleItem { Name = "BVT" },
                new SimpleItem { Name = "BRA" },
                new SimpleItem { Name = "IOT" },
                new SimpleItem { Name = "BRN" },
                new SimpleItem { Name = "BGR" },
                new SimpleItem { Name = "BFA" },
                new SimpleItem { Name = "BDI" },
                new SimpleItem { Name = "KHM" },
                new SimpleItem { Name = "CMR" },
                new SimpleItem { Name = "CAN" },
                new SimpleItem { Name = "CPV" },
                new SimpleItem { Name = "CYM" },
                new SimpleItem { Name = "CAF" },
                new SimpleItem { Name = "TCD" },
                new SimpleItem { Name = "CHL" },
                new SimpleItem { Name = "CHN" },
                new SimpleItem { Name = "CXR" },
                new SimpleItem { Name = "CCK" },
                new SimpleItem { Name = "COL" },
                new SimpleItem { Name = "COM" },
                new SimpleItem { Name = "COG" },
                new SimpleItem { Name = "COD" },
                new SimpleItem { Name = "COK" },
                new SimpleItem { Name = "CRI" },
                new SimpleItem { Name = "CIV" },
                new SimpleItem { Name = "HRV" },
                new SimpleItem { Name = "CUB" },
                new SimpleItem { Name = "CYP" },
                new SimpleItem { Name = "CZE" },
                new SimpleItem { Name = "DNK" },
                new SimpleItem { Name = "DJI" },
                new SimpleItem { Name = "DMA" },
                new SimpleItem { Name = "DOM" },
                new SimpleItem { Name = "ECU" },
                new SimpleItem { Name = "EGY" },
                new SimpleItem { Name = "SLV" },
                new SimpleItem { Name = "GNQ" },
                new SimpleItem { Name = "ERI" },
                new SimpleItem { Name = "EST" },
                new SimpleItem { Name = "ETH" },
                new SimpleItem { Name = "FLK" },
                new SimpleItem { Name = "FRO" },
                new SimpleItem { Name = "FJI" },
                new SimpleItem { Name = "FIN" },
                new SimpleItem { Name = "FRA" },
                new SimpleItem { Name = "GUF" },
                new SimpleItem { Name = "PYF" },
                new SimpleItem { Name = "ATF" },
                new SimpleItem { Name = "GAB" },
                new SimpleItem { Name = "GMB" },
                new SimpleItem { Name = "GEO" },
                new SimpleItem { Name = "DEU" },
                new SimpleItem { Name = "GHA" },
                new SimpleItem { Name = "GIB" },
                new SimpleItem { Name = "GRC" },
                new SimpleItem { Name = "GRL" },
                new SimpleItem { Name = "GRD" },
                new SimpleItem { Name = "GLP" },
                new SimpleItem { Name = "GUM" },
                new SimpleItem { Name = "GTM" },
                new SimpleItem { Name = "GGY" },
                new SimpleItem { Name = "GIN" },
                new SimpleItem { Name = "GNB" },
                new SimpleItem { Name = "GUY" },
                new SimpleItem { Name = "HTI" },
                new SimpleItem { Name = "HMD" },
                new SimpleItem { Name = "VAT" },
                new SimpleItem { Name = "HND" },
                new SimpleItem { Name = "HKG" },
                new SimpleItem { Name = "HUN" },
                new SimpleItem { Name = "ISL" },
                new SimpleItem { Name = "IND" },
                new SimpleItem { Name = "IDN" },
                new SimpleItem { Name = "IRN" },
                new SimpleItem { Name = "IRQ" },
                new SimpleItem { Name = "IRL" },
                new SimpleItem { Name = "IMN" },
                new SimpleItem { Name = "ISR" },
                new SimpleItem { Name = "ITA" },
                new SimpleItem { Name = "JAM" },
                new SimpleItem { Name = "JPN" },
                new SimpleItem { Name = "JEY" },
                new SimpleItem { Name = "JOR" },
                new SimpleItem { Name = "KAZ" },
                new SimpleItem { Name = "KEN" },
                new SimpleItem { Name = "KIR" },
                new SimpleItem { Name = "PRK" },
                new SimpleItem { Name = "KOR" },
                new SimpleItem { Name = "KWT" },
                new SimpleItem { Name = "KGZ" },
                new SimpleItem { Name = "LAO" },
                new SimpleItem { Name = "LVA" },
                new SimpleItem { Name = "LBN" },
                new SimpleItem { Name = "LSO" },
                new SimpleItem { Name = "LBR" },
                new SimpleItem { Name = "LBY" },
                new SimpleItem { Name = "LIE" },
                new SimpleItem { Name = "LTU" },
                new SimpleItem { Name = "LUX" },
                new SimpleItem { Name = "MAC" },
                new SimpleItem { Name = "MKD" },
                new SimpleItem { Name = "MDG" },
                new SimpleItem { Name = "MWI" },
                new SimpleItem { Name = "MYS" },
                new SimpleItem { Name = "MDV" },
                new SimpleItem { Name = "MLI" },
                new SimpleItem { Name = "MLT" },
                new SimpleItem { Name = "MHL" },
                new SimpleItem { Name = "MTQ" },
                new SimpleItem { Name = "MRT" },
                new SimpleItem { Name = "MUS" },
                new SimpleItem { Name = "MYT" },
                new SimpleItem { Name = "MEX" },
                new SimpleItem { Name = "FSM" },
                new SimpleItem { Name = "MDA" },
                new SimpleItem { Name = "MCO" },
                new SimpleItem { Name = "MNG" },
                new SimpleItem { Name = "MNE" },
                new SimpleItem { Name = "MSR" },
                new SimpleItem { Name = "MAR" },
                new SimpleItem { Name = "MOZ" },
                new SimpleItem { Name = "MMR" },
                new SimpleItem { Name = "NAM" },
                new SimpleItem { Name = "NRU" },
                new SimpleItem { Name = "NPL" },
                new SimpleItem { Name = "NLD" },
                new SimpleItem { Name = "ANT" },
                new SimpleItem { Name = "NCL" },
                new SimpleItem { Name = "NZL" },
                new SimpleItem { Name = "NIC" },
                new SimpleItem { Name = "NER" },
                new SimpleItem { Name = "NGA" },
                new SimpleItem { Name = "NIU" },
                new SimpleItem { Name = "NFK" },
                new SimpleItem { Name = "MNP" },
                new SimpleItem { Name = "NOR" },
                new SimpleItem { Name = "OMN" },
                new SimpleItem { Name = "PAK" },
                new SimpleItem { Name = "PLW" },
                new SimpleItem { Name = "PSE" },
                new SimpleItem { Name = "PAN" },
                new SimpleItem { Name = "PNG" },
                new SimpleItem { Name = "PRY" },
                new SimpleItem { Name = "PER" },
                new SimpleItem { Name = "PHL" },
                new SimpleItem { Name = "PCN" },
                new SimpleItem { Name = "POL" },
                new SimpleItem { Name = "PRT" },
                new SimpleItem { Name = "PRI" },
                new SimpleItem { Name = "QAT" },
                new SimpleItem { Name = "REU" },
                new SimpleItem { Name = "ROU" },
                new SimpleItem { Name = "RUS" },
                new SimpleItem { Name = "RWA" },
                new SimpleItem { Name = "SHN" },
                new SimpleItem { Name = "KNA" },
                new SimpleItem { Name = "LCA" },
                new SimpleItem { Name = "SPM" },
                new SimpleItem { Name = "VCT" },
                new SimpleItem { Name = "WSM" },
                new SimpleItem { Name = "SMR" },
                new SimpleItem { Name = "STP" },
                new SimpleItem { Name = "SAU" },
                new SimpleItem { Name = "SEN" },
                new SimpleItem { Name = "SRB" },
                new SimpleItem { Name = "SYC" },
                new SimpleItem { Name = "SLE" },
                new SimpleItem { Name = "SGP" },
                new SimpleItem { Name = "SVK" },
                new SimpleItem { Name = "SVN" },
                new SimpleItem { Name = "SLB" },
                new SimpleItem { Name = "SOM" },
                new SimpleItem { Name = "ZAF" },
                new SimpleItem { Name = "SGS" },
                new SimpleItem { Name = "ESP" },
                new SimpleItem { Name = "LKA" },
                new SimpleItem { Name = "SDN" },
                new SimpleItem { Name = "SUR" },
                new SimpleItem { Name = "SJM" },
                new SimpleItem { Name = "SWZ" },
                new SimpleItem { Name = "SWE" },
                new SimpleItem { Name = "CHE" },
                new SimpleItem { Name = "SYR" },
                new SimpleItem { Name = "TWN" },
                new SimpleItem { Name = "TJK" },
                new SimpleItem { Name = "TZA" },
                new SimpleItem { Name = "THA" },
                new SimpleItem { Name = "TLS" },
                new SimpleItem { Name = "TGO" },
                new SimpleItem { Name = "TKL" },
                new SimpleItem { Name = "TON" },
                new SimpleItem { Name = "TTO" },
                new SimpleItem { Name = "TUN" },
                new SimpleItem { Name = "TUR" },
                new SimpleItem { Name = "TKM" },
                new SimpleItem { Name = "TCA" },
                new SimpleItem { Name = "TUV" },
                new SimpleItem { Name = "UGA" },
                new SimpleItem { Name = "UKR" },
                new SimpleItem { Name = "ARE" },
                new SimpleItem { Name = "GBR" },
                new SimpleItem { Name = "USA" },
                new SimpleItem { Name = "UMI" },
                new SimpleItem { Name = "URY" },
                new SimpleItem { Name = "UZB" },
                new SimpleItem { Name = "VUT" },
                new SimpleItem { Name = "VEN" },
                new SimpleItem { Name = "VNM" },
                new SimpleItem { Name = "VGB" },
                new SimpleItem { Name = "VIR" },
                new SimpleItem { Name = "WLF" },
                new SimpleItem { Name = "ESH" },
                new SimpleItem { Name = "YEM" },
                new SimpleItem { Name = "YUG" },
                new SimpleItem { Name = "ZMB" },
                new SimpleItem { Name = "ZWE" },
                new SimpleItem { Name = "AL" },
                new SimpleItem { Name = "AK" },
                new SimpleItem { Name = "AZ" },
                new SimpleItem { Name = "AR" },
                new SimpleItem { Name = "CA" },
                new SimpleItem { Name = "CO" },
                new SimpleItem { Name = "CT" },
                new SimpleItem { Name = "DE" },
                new SimpleItem { Name = "FL" },
                new SimpleItem { Name = "GA" },
                new SimpleItem { Name = "HI" },
                new SimpleItem { Name = "ID" },
                new SimpleItem { Name = "IL" },
                new SimpleItem { Name = "IN" },
                new SimpleItem { Name = "IA" },
                new SimpleItem { Name = "KS" },
                new SimpleItem { Name = "KY" },
                new SimpleItem { Name = "LA" },
                new SimpleItem { Name = "ME" },
                new SimpleItem { Name = "MD" },
                new SimpleItem { Name = "MA" },
                new SimpleItem { Name = "MI" },
                new SimpleItem { Name = "MN" },
                new SimpleItem { Name = "MS" },
                new SimpleItem { Name = "MO" },
                new SimpleItem { Name = "MT" },
                new SimpleItem { Name = "NE" },
                new SimpleItem { Name = "NV" },
                new SimpleItem { Name = "NH" },
                new SimpleItem { Name = "NJ" },
                new SimpleItem { Name = "NM" },
                new SimpleItem { Name = "NY" },
                new SimpleItem { Name = "NC" },
                new SimpleItem { Name = "ND" },
                new SimpleItem { Name = "OH" },
                new SimpleItem { Name = "OK" },
                new SimpleItem { Name = "OR" },
                new SimpleItem { Name = "PA" },
                new SimpleItem { Name = "RI" },
                new SimpleItem { Name = "SC" },
                new SimpleItem { Name = "SD" },
                new SimpleItem { Name = "TN" },
                new SimpleItem { Name = "TX" },
                new SimpleItem { Name = "UT" },
                new SimpleItem { Name = "VT" },
                new SimpleItem { Name = "VA" },
                new SimpleItem { Name = "WA" },
                new SimpleItem { Name = "WV" },
                new SimpleItem { Name = "WI" },
                new SimpleItem { Name = "WY" },
            };
        }

        /// <summary>
        /// GetFilterData compares these names literally to pick a PlateType, so renaming one here
        /// drops that selection unless the comparison changes too.
        /// </summary>
        private List<SimpleItem> GetPlateTypeList()
        {
            return new List<SimpleItem>
            {
                new SimpleItem { Name = "Black List"},
                new SimpleItem { Name = "White List"},
                new SimpleItem { Name = "Visitor" }
            };
        }

        /// <summary>
        /// These Name strings are sent unchanged by GetFilterData as the brand filter values,
        /// spelled and cased exactly as written here.
        /// </summary>
        private List<SimpleItem> GetVehicleBrandList()
        {
            return new List<SimpleItem>
            {
                new SimpleItem(){Name = "Audi"},
                new SimpleItem(){Name = "Aston Martin"},
                new SimpleItem(){Name = "Alfa Romeo"},
                new SimpleItem(){Name = "Buick"},
                new SimpleItem(){Name = "Mercedes Benz"},
                new SimpleItem(){Name = "BMW"},
                new SimpleItem(){Name = "Honda"},
                new SimpleItem(){Name = "Peugeot"},
                new SimpleItem(){Name = "Porsche"},
                new SimpleItem(){Name = "Bentley"},
                new SimpleItem(){Name = "Bugatti"},
                new SimpleItem(){Name = "Volkswagen"},
                new SimpleItem(){Name = "Dodge"},
                new SimpleItem(){Name = "Daewoo"},
                new SimpleItem(){Name = "Daihatsu"},
                new SimpleItem(){Name = "Toyota"},
                new SimpleItem(){Name = "Ford"},
                new SimpleItem(){Name = "Ferrari"},
                new SimpleItem(){Name = "Fiat"},
                new SimpleItem(){Name = "GMC"},
                new SimpleItem(){Name = "MITSUOKA"},
                new SimpleItem(){Name = "Haval"},
                new SimpleItem(){Name = "Geely"},
                new SimpleItem(){Name = "Jeep"},
                new SimpleItem(){Name = "Jaguar"},
                new SimpleItem(){Name = "Cadillac"},
                new SimpleItem(){Name = "Chrysler"},
                new SimpleItem(){Name = "Lexus"},
                new SimpleItem(){Name = "Land Rover"},
                new SimpleItem(){Name = "Lincoln"},
                new SimpleItem(){Name = "Suzuki"},
                new SimpleItem(){Name = "Rolls royce"},
                new SimpleItem(){Name = "Lamborghini"},
                new SimpleItem(){Name = "Renault"},
                new SimpleItem(){Name = "Mazda"},
                new SimpleItem(){Name = "MINI"},
                new SimpleItem(){Name = "Maserati"},
                new SimpleItem(){Name = "Acura"},
                new SimpleItem(){Name = "Opel"},
                new SimpleItem(){Name = "Chery"},
                new SimpleItem(){Name = "Kia"},
                new SimpleItem(){Name = "Nissan"},
                new SimpleItem(){Name = "Skoda"},
                new SimpleItem(){Name = "Mitsubishi"},
                new SimpleItem(){Name = "Subaru"},
                new SimpleItem(){Name = "Smart"},
                new SimpleItem(){Name = "Ssangyong"},
                new SimpleItem(){Name = "Tesla"},
                new SimpleItem(){Name = "lsuzu"},
                new SimpleItem(){Name = "Chevrolet"},
                new SimpleItem(){Name = "Citroen"},
                new SimpleItem(){Name = "Hyundai"},
                new SimpleItem(){Name = "Infinity"},
                new SimpleItem(){Name = "Mercury"},
                new SimpleItem(){Name = "Saturn"},
                new SimpleItem(){Name = "SAAB"},
                new SimpleItem(){Name = "DS"},
                new SimpleItem(){Name = "LYNK&CO"},
                new SimpleItem(){Name = "MorrisGarages"},
                new SimpleItem(){Name = "pagani"},
                new SimpleItem(){Name = "Spyker"},
                new SimpleItem(){Name = "BYD"},
                new SimpleItem(){Name = "McLaren"},
                new SimpleItem(){Name = "Koenigsegg"},
                new SimpleItem(){Name = "Volvo"},
                new SimpleItem(){Name = "Lancia"},
                new SimpleItem(){Name = "Shelby"},
                new SimpleItem(){Name = "Seat"},
                new SimpleItem(){Name = "CUPRA"},
                new SimpleItem(){Name = "Dacia"},
            };
        }

        /// <summary>
        /// Each name here has a matching literal comparison in GetFilterData that maps it to a
        /// VehicleType value.
        /// </summary>
        private List<SimpleItem> GetVehicleTypeList()
        {
            return new List<SimpleItem>
            {
                new SimpleItem { Name = "Ambulance"},
                new SimpleItem { Name = "Bicycle"},
                new SimpleItem { Name = "Bus"},
                new SimpleItem { Name = "Car"},
                new SimpleItem { Name = "Fire engine"},
                new SimpleItem { Name = "Motorcycle"},
                new SimpleItem { Name = "Scooter"},
                new SimpleItem { Name = "SUV"},
                new SimpleItem { Name = "Truck"},
                new SimpleItem { Name = "Van"}
            };
        }

        /// <summary>
        /// Raised for any property the view model reports, not only selection changes, and every
        /// such change calls OnModified.
        /// </summary>
        private void OnComboboxCheckedChanged(object sender, PropertyChangedEventArgs e)
        {
            OnModified();
        }

        /// <summary>
        /// Shows the person panel when the selected item's Tag is "human" and the vehicle panel
        /// otherwise. StateValid and GetFilterData go by ObjCombobox.SelectedIndex, not by this
        /// Tag.
        /// </summary>
        private void OnObjectChanged(object sender, SelectionChangedEventArgs e)
        {
            bool showHuman = ((sender as ComboBox)?.SelectedItem as ComboBoxItem)?.Tag.ToString() == "human";
            // The named panels are checked for null because the handler can run before they are
            // assigned, while the XAML is still being loaded.
            if (HumanPanel != null && VehiclePanel != null)
            {
                HumanPanel.Visibility = showHuman ? Visibility.Visible : Visibility.Collapsed;
                VehiclePanel.Visibility = showHuman ? Visibility.Collapsed : Visibility.Visible;
            }
            OnModified();
        }

        /// <summary>
        /// When the speed flag shows "All", the value box is hidden and the flag widens over two
        /// grid columns; otherwise it takes one column and the box is shown. The value text is kept
        /// either way and is still sent by GetFilterData.
        /// </summary>
        private void OnSpeedChanged(object sender, SelectionChangedEventArgs e)
        {
            bool showAll = ((sender as ComboBox)?.SelectedItem as ComboBoxItem)?.Content.ToString() == "All";
            if (SpeedValuePanel != null)
            {
                SpeedValuePanel.Visibility = showAll ? Visibility.Collapsed : Visibility.Visible;
            }
            if (SpeedFlag != null)
            {
                Grid.SetColumnSpan(SpeedFlag, showAll ? 2 : 1);
            }
            OnModified();
        }

        /// <summary>
        /// Runs when the camera selection changes; redraws that camera's saved areas and requests a
        /// new thumbnail.
        /// </summary>
        private async void OnCameraChanged(object sender, SelectionChangedEventArgs e)
        {
            await RefreshThumbnail();
        }

        /// <summary>
        /// Requests the selected camera's thumbnail again without changing the selection.
        /// </summary>
        private async void OnRefreshClicked(object sender, RoutedEventArgs e)
        {
            await RefreshThumbnail();
        }

        /// <summary>
        /// Removes only the selected camera's saved areas; other cameras keep theirs. The key stays
        /// in _mRectangles with an empty list.
        /// </summary>
        private void OnClearClicked(object sender, RoutedEventArgs e)
        {
            if (CameraList.SelectedIndex < 0 || CameraList.SelectedIndex >= _mCameraList.Count)
            {
                return;
            }
            var camera = _mCameraList[CameraList.SelectedIndex];
            // The overlay is cleared only when the camera already has an entry in _mRectangles.
            if (_mRectangles.ContainsKey(camera.Value.Guid))
            {
                _mRectangles[camera.Value.Guid].Clear();
                ImageOverlay.Children.Clear();
            }
            UpdateCameraRegionShow();
            OnModified();
        }

        /// <summary>
        /// Drops every camera's areas by removing all keys, and empties the overlay.
        /// </summary>
        private void OnClearAllClicked(object sender, RoutedEventArgs e)
        {
            ImageOverlay.Children.Clear();
            _mRectangles.Clear();
            UpdateCameraRegionShow();
            OnModified();
        }

        /// <summary>
        /// Shows the selected camera's saved areas at once, then fetches a thumbnail to show under
        /// them. The first request asks for a frame five seconds before the current UTC time; if it
        /// returns no bytes, a second overload without a time is tried. If both are empty, or the
        /// bytes cannot be decoded, the tip reports failure and the picture stays empty.
        /// </summary>
        private async Task RefreshThumbnail()
        {
            if (CameraList.SelectedIndex < 0 || CameraList.SelectedIndex >= _mCameraList.Count)
            {
                return;
            }
            var camera = _mCameraList[CameraList.SelectedIndex];
            // The overlay is cleared before re-adding. A WPF element can have only one parent, and
            // these same Rectangle instances may still be on the canvas from an earlier selection.
            ImageOverlay.Children.Clear();
            if (_mRectangles.ContainsKey(camera.Value.Guid))
            {
                foreach (Rectangle rect in _mRectangles[camera.Value.Guid])
                {
                    ImageOverlay.Children.Add(rect);
                }
            }
            // The previous picture is removed and the tip shown while the request is pending.
            ImagePic.Source = null;
            ImageTips.Visibility = Visibility.Visible;
            ImageTips.Text = "requesting thumbnail...";
            byte[] bytes = await Common.Common.GetThumbnail(Workspace.Sdk, camera.Value.Guid, DateTime.UtcNow.AddSeconds(-5), 300);
            // An empty array means the time-based request returned nothing.
            if (!bytes.Any())
            {
                bytes = await Common.Common.GetThumbnail(Workspace.Sdk, camera.Value.Guid, 300);
            }
            if (!bytes.Any())
            {
                ImageTips.Text = "requesting thumbnail failed";
                return;
            }
            try
            {
                using (var ms = new System.IO.MemoryStream(bytes))
                {
                    ms.Position = 0;
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the image stays valid after
                    // the using block disposes the MemoryStream.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.StreamSource = ms;
                    bi.EndInit();
                    // Freezing makes the bitmap read-only and usable from any thread.
                    bi.Freeze();
                    ImagePic.Source = bi;
                    ImageTips.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
                ImageTips.Text = "requesting thumbnail failed";
            }
        }

        /// <summary>
        /// Starts a drag on a left-button press. It records the start point and captures the mouse
        /// to ImageOverlay, so the overlay's mouse events continue while the pointer is outside it.
        /// It then adds a preview rectangle, which has no Width or Height until the first move, so
        /// both read as NaN.
        /// </summary>
        private void ImageMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            _mStartPoint = e.GetPosition(ImageOverlay);
            ImageOverlay.CaptureMouse();
            // Translucent red fill: Color.FromArgb takes alpha 0x77 first, then full red with no
            // green or blue.
            _mPreviewRect = new Rectangle
            {
                Fill = new SolidColorBrush(Color.FromArgb(0x77, 0xFF, 0x0, 0x0))
            };
            Canvas.SetLeft(_mPreviewRect, _mStartPoint.Value.X);
            Canvas.SetTop(_mPreviewRect, _mStartPoint.Value.Y);
            ImageOverlay.Children.Add(_mPreviewRect);
        }

        /// <summary>
        /// Resizes the preview between the start point and the pointer, whichever way the drag
        /// goes. The pointer is clamped at 0 on the left and top, and the size is cut back so the
        /// rectangle ends at the overlay's right and bottom edges.
        /// </summary>
        private void ImageMouseMove(object sender, MouseEventArgs e)
        {
            if (_mStartPoint == null || _mPreviewRect == null)
            {
                return;
            }
            Point mousePoint = e.GetPosition(ImageOverlay);
            mousePoint.X = Math.Max(0, mousePoint.X);
            mousePoint.Y = Math.Max(0, mousePoint.Y);
            // Taking the smaller coordinate as the corner lets the drag go up or left. Example:
            // start (50, 40) and pointer (-20, 100): x is clamped to 0, giving left 0, top 40,
            // width 50 and height 60.
            double left = Math.Min(_mStartPoint.Value.X, mousePoint.X);
            double top = Math.Min(_mStartPoint.Value.Y, mousePoint.Y);
            double width = Math.Abs(mousePoint.X - _mStartPoint.Value.X);
            double height = Math.Abs(mousePoint.Y - _mStartPoint.Value.Y);
            // Example: on a 300-wide overlay, start x 250 and pointer x 350 give left 250 and
            // width 100, which is cut back to 50.
            if (left + width > ImageOverlay.ActualWidth)
            {
                width = ImageOverlay.ActualWidth - left;
            }
            if (top + height > ImageOverlay.ActualHeight)
            {
                height = ImageOverlay.ActualHeight - top;
            }
            Canvas.SetLeft(_mPreviewRect, left);
            Canvas.SetTop(_mPreviewRect, top);
            _mPreviewRect.Width = width;
            _mPreviewRect.Height = height;
        }

        /// <summary>
        /// Ends a drag by swapping the preview for a stored rectangle. The new rectangle is added
        /// to the selected camera's list and to the overlay, and then the region count is refreshed
        /// and OnModified is called.
        /// </summary>
        private void ImageMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_mStartPoint == null || _mPreviewRect == null)
            {
                return;
            }
            // The preview is removed first; the stored rectangle is a new object, so the preview
            // itself is never kept.
            ImageOverlay.Children.Remove(_mPreviewRect);
            Rectangle rect = new Rectangle
            {
                Fill = new SolidColorBrush(Color.FromArgb(0x77, 0xFF, 0x0, 0x0))
            };
            // The saved rectangle copies the preview's position and size, which ImageMouseMove
            // already clamped to the canvas. A click without a drag leaves Width and Height as
            // NaN.
            Canvas.SetLeft(rect, Canvas.GetLeft(_mPreviewRect));
            Canvas.SetTop(rect, Canvas.GetTop(_mPreviewRect));
            rect.Width = _mPreviewRect.Width;
            rect.Height = _mPreviewRect.Height;
            // If no camera is selected, or there was no drag, the new rectangle is discarded, but
            // the drag state and the mouse capture are still reset.
            if (CameraList.SelectedIndex < 0 || CameraList.SelectedIndex >= _mCameraList.Count || double.IsNaN(rect.Width) || double.IsNaN(rect.Height))
            {
                _mStartPoint = null;
                _mPreviewRect = null;
                ImageOverlay.ReleaseMouseCapture();
                return;
            }
            // _mCameraList is indexed by the combo box selection, which relies on the two lists
            // staying aligned.
            var camera = _mCameraList[CameraList.SelectedIndex];
            // The first rectangle for a camera creates its list; a key left empty by a clear is
            // reused.
            if (_mRectangles.ContainsKey(camera.Value.Guid))
            {
                _mRectangles[camera.Value.Guid].Add(rect);
            }
            else
            {
                List<Rectangle> rectangles = new List<Rectangle> { rect };
                _mRectangles[camera.Value.Guid] = rectangles;
            }
            // The same instance is stored and shown. Clearing the list in _mRectangles therefore
            // does not remove the rectangle from the canvas, which is why OnClearClicked clears
            // both.
            ImageOverlay.Children.Add(rect);
            // Resetting the drag state makes later moves without a new press do nothing.
            _mStartPoint = null;
            _mPreviewRect = null;
            ImageOverlay.ReleaseMouseCapture();
            UpdateCameraRegionShow();
            OnModified();
        }

        /// <summary>
        /// Counts the cameras that have at least one saved rectangle and shows the count in the
        /// group header and on the Clear All button. Example: A with two rectangles and B with an
        /// empty list gives 1.
        /// </summary>
        private void UpdateCameraRegionShow()
        {
            int camerasCount = 0;
            foreach (var entry in _mRectangles)
            {
                if (entry.Value.Any())
                {
                    camerasCount += 1;
                }
            }
            AreaGroup.Header = $"Area setting ({camerasCount} cameras selected)";
            ClearAll.Content = $"Clear All ({camerasCount})";
        }

        /// <summary>
        /// Rejects typed text unless the box's current text with the new text appended is 1 to 4
        /// digits with no leading zero, so the range is 1 to 9999. The candidate is built by
        /// appending, not by inserting at the caret. Example: "12" plus "3" gives "123", which is
        /// accepted; an empty box plus "0" is rejected; "9999" plus "1" has five digits and is
        /// rejected.
        /// </summary>
        private void SpeedPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[1-9]\\d{0,3}$");
            e.Handled = !regex.IsMatch(SpeedValue.Text + e.Text);
        }

        /// <summary>
        /// Any text change in a box wired to this handler calls OnModified.
        /// </summary>
        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            OnModified();
        }

        /// <summary>
        /// Any check box wired to this handler calls OnModified on every change.
        /// </summary>
        private void OnCheckboxCheckedChanged(object sender, RoutedEventArgs e)
        {
            OnModified();
        }
    }
}
