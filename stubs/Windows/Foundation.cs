// Stand-in for the UWP API (Windows.Foundation): the handler type of the UWP events.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
