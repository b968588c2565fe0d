namespace lib.ecl4.connect.Models
{
    public static class NetworkAddressExtensions
    {
        /// <summary>
        /// Copies the identity of the address (not its state) into the derived object.
        /// </summary>
        public static T Clone<T>(this T target, NetworkAddress na) where T : NetworkAddress
        {
            // IsUp and LastUpdateDate keep their defaults, so a fresh copy counts as down until
            // Update sees it up.
            target.Address = na.Address;
            target.Mask = na.Mask;
            target.Type = na.Type;
            target.InterfaceId = na.InterfaceId;
            return target;
        }
    }
}
