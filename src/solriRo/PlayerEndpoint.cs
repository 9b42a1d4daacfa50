namespace solriRo {
/// <summary>
/// Address and port of one player; each pair of same-named methods reads or sets one value.
/// </summary>
internal sealed class PlayerEndpoint {
private string _id;
private ushort _port;
public PlayerEndpoint() {
}
public string Id() {
return _id;
}

public void Id(string value) {
_id = value;
}
public ushort Port() {
return _port;
}

public void Port(ushort value) {
_port = value;
}
} // END class PlayerEndpoint
} // END namespace solriRo
