namespace BrideRa.Integration.Adapter.UnoServiceAccessToken
{
    /// <summary>
    /// Authentication of the application against the Neurons login service (version 2).
    /// </summary>
    public interface INeuronsLoginAppV2Authentication
    {
    }
}
