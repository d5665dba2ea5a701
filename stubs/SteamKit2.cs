// Stand-in for the SteamKit2 package, which isn't served here: only what the service calls.
namespace SteamKit2;

public enum ProtocolTypes
{
    WebSocket,
}

public interface ISteamConfigurationBuilder
{
    ISteamConfigurationBuilder WithProtocolTypes(ProtocolTypes protocolTypes);
}
