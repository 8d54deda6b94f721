// Stand-in for the game's network object.
public class ZNet
{
    public static ZNet instance;
    private readonly bool _isServer;

    public ZNet(bool isServer)
    {
        _isServer = isServer;
        instance = this;
    }

    public bool IsServer() => _isServer;
}
