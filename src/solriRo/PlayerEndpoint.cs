/*
 * Holds a player's address string and port, read and replaced through paired get/set overloads
 * with no validation.
 */
namespace solriRo {
internal sealed class PlayerEndpoint {
private string _address;
private ushort _port;
public PlayerEndpoint() {
}
public string Address() {
return _address;
}

public void Address(string value) {
_address = value;
}
public ushort Port() {
return _port;
}

public void Port(ushort value) {
_port = value;
}
} // END class PlayerEndpoint
} // END namespace solriRo
