/*
 * Builds a snapshot of a BluOS player's sync status from an XML response: the constructor parses
 * the SyncStatus root's attributes into strings, the master element into one PlayerEndpoint and
 * each slave element into a list. Parsing happens once, in the constructor, and the paired get/set
 * methods then only read or replace the stored values. Any exception stops parsing where it
 * occurred and is only logged, so fields set before it keep their values and the rest stay null.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
namespace solriRo {
internal sealed class BluOsDeviceInformation {
private string _iconUrl;
private string _modelName;
private string _name;
private string _model;
private string _brand;
private string _group;
private PlayerEndpoint _master;
private List<PlayerEndpoint> _slaves;
public BluOsDeviceInformation(Crestron.SimplSharp.IPAddress ip, ushort port, string response) {
try {
var doc = Crestron.SimplSharp.CrestronXmlLinq.XDocument.Parse(response);
// A missing SyncStatus root makes the next line throw, leaving every field null.
var root = doc.Element("SyncStatus");
var valueAttrib = root.Attribute("icon");
// The icon URL comes from BluOsPlayer.BuildUrl over the address, port and icon attribute, empty
// when the attribute is missing.
this.IconUrl(BluOsPlayer.BuildUrl(ip.ToString(), port, valueAttrib != null ? valueAttrib.Value : string.Empty));
valueAttrib = root.Attribute("modelName");
this.ModelName(valueAttrib != null ? valueAttrib.Value : string.Empty);
valueAttrib = root.Attribute("name");
this.Name(valueAttrib != null ? valueAttrib.Value : string.Empty);
valueAttrib = root.Attribute("model");
this.Model(valueAttrib != null ? valueAttrib.Value : string.Empty);
valueAttrib = root.Attribute("brand");
this.Brand(valueAttrib != null ? valueAttrib.Value : string.Empty);
valueAttrib = root.Attribute("group");
this.Group(valueAttrib != null ? valueAttrib.Value : string.Empty);
// Master stays null when there is no master element; its address is the element's text and its
// port is 0 without a port attribute.
var master = root.Element("master");
if (master != null) {
this.Master(new PlayerEndpoint());
this.Master().Address(master.Value);
valueAttrib = master.Attribute("port");
this.Master().Port((ushort)(valueAttrib != null ? ushort.Parse(valueAttrib.Value) : 0));
}
var slaves = root.Elements("slave");
if (slaves != null) {
this.Slaves(new List<PlayerEndpoint>());
foreach(var slave in slaves) {
valueAttrib = slave.Attribute("id");
var id = valueAttrib != null ? valueAttrib.Value : string.Empty;
valueAttrib = slave.Attribute("port");
var endpoint = new PlayerEndpoint();
endpoint.Address(id);
endpoint.Port((ushort)(valueAttrib != null ? ushort.Parse(valueAttrib.Value) : 0));
this.Slaves().Add(endpoint);
}
}
} catch (Exception e) {
ErrorLog.Error($"BluOSDeviceInformation Constructor response parse error: {e.Message}");
}
}
public string IconUrl() {
return _iconUrl;
}

public void IconUrl(string value) {
_iconUrl = value;
}
public string ModelName() {
return _modelName;
}

public void ModelName(string value) {
_modelName = value;
}
public string Name() {
return _name;
}

public void Name(string value) {
_name = value;
}
public string Model() {
return _model;
}

public void Model(string value) {
_model = value;
}
public string Brand() {
return _brand;
}

public void Brand(string value) {
_brand = value;
}
public string Group() {
return _group;
}

public void Group(string value) {
_group = value;
}
public PlayerEndpoint Master() {
return this._master;
}

public void Master(PlayerEndpoint value) {
this._master = value;
}
public List<PlayerEndpoint> Slaves() {
return this._slaves;
}

public void Slaves(List<PlayerEndpoint> value) {
this._slaves = value;
}
} // END class BluOsDeviceInformation
} // END namespace solriRo
