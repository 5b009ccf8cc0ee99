/// <summary>
/// The ground units' post-processor: the proxy goes to the locomotor unchanged, since their
/// drivers already steer around each other.
/// </summary>
internal class NullPostProcessor : DriverPostProcessor
{
}
