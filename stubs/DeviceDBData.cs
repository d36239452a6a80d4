// Stand-in for the namespace Quavilor.ProductDiscovery.DeviceDB.Device.Data, the maker's device
// database package, which is not served. BLEDataList and BTDataList name it in a using directive
// and call none of its members, so the namespace is declared empty.
namespace Quavilor.ProductDiscovery.DeviceDB.Device.Data
{
}
