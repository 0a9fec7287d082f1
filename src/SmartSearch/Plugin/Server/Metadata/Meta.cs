namespace SmartSearch.Plugin.Server.Metadata
{
    /// <summary>
    /// Zero means no direction was reported, so an unset value reads as neither approaching nor
    /// moving away.
    /// </summary>
    public enum VehicleDirection
    {
        VehicleDirection_None = 0,
        VehicleDirection_Approach = 1,
        VehicleDirection_Away = 2
    }

    public enum VehicleType
    {
        /// <summary>
        /// Zero is the generic vehicle, so an unset value falls back to it rather than to a
        /// specific kind.
        /// </summary>
        VehicleType_Vehicle = 0,
        /// <summary>
        /// The same unset value, under the name that the merge and the attribute text test.
        /// </summary>
        VehicleType_None = 0,
        VehicleType_Bicycle = 1,
        VehicleType_Motorcycle = 2,
        VehicleType_Scooter = 3,
        VehicleType_Ambulance = 4,
        VehicleType_FireEngine = 5,
        VehicleType_Suv = 6,
        VehicleType_Van = 7,
        VehicleType_Bus = 8,
        VehicleType_Truck = 9,
        VehicleType_Car = 10
    }
}
