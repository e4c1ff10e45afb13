// Stand-in for the point-of-sale web server, which cannot be had here: every page answers a small
// HTML page that names its path, and POST /api/account/devices registers a device under its key.
using System.Collections.Concurrent;

var devices = new ConcurrentDictionary<string, Device>();
var app = WebApplication.Create(args);

app.MapGet("/{**path}", (HttpRequest request) =>
    Results.Content($"<html><body><h1>AldaDor {request.Path}</h1></body></html>", "text/html; charset=utf-8"));

app.MapPost("/api/account/devices", (Device device) =>
{
    devices[device.DeviceKey] = device;
    Console.WriteLine($"device {device.DeviceKey} | {device.Nickname} | {device.Platform} | {device.OsInfo} | {devices.Count} registered");
    return device;
});

app.Run();

record Device(string DeviceKey, string Nickname, string Platform, string OsInfo);
