using System;

using BriviNex.PicoOpc.UA;

// Connects to the server given as the first argument, reads ns=1;s=Temperature, writes a new
// value to it, reads it back and disconnects.
var uri = new Uri(args.Length > 0 ? args[0] : "opc.tcp://localhost:4840");
var temperature = new NodeId("Temperature", 1);
var client = new Client();

client.Connect(uri);
Console.WriteLine($"Connected to {uri}");

DataValue read = client.Read(TimeSpan.Zero, new[] { new ReadValueId(temperature) })[0];
Console.WriteLine($"Read: {read.Variant.Value}");

double newValue = (double)read.Variant.Value + 1.0;
uint status = client.Write(new[] {
    new WriteValue(temperature, new DataValue(new Variant(BuiltInType.Double, newValue))) })[0];
Console.WriteLine($"Wrote: {newValue} (status {status:X8})");

read = client.Read(TimeSpan.Zero, new[] { new ReadValueId(temperature) })[0];
Console.WriteLine($"Read back: {read.Variant.Value}");

client.Disconnect();
Console.WriteLine("Disconnected");
