// Stand-in for the device registry and the clinic cloud that jalmeBex EXPORT's Service calls, on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jalmebex.Stubs
{
    /// <summary>
    /// Serves the registry under RegistryUrl (http://127.0.0.1:PORT/rest/) and the clinic cloud under
    /// http://127.0.0.1:PORT/cloud/ for the devices listed in a JSON file, and keeps each posted
    /// measurements body in a folder as 0001.pb, 0002.pb, ...
    /// </summary>
    public class CloudStub
    {
        /// <summary>One registered device, as listed in the devices file. A null hide or rental is not set in the cloud.</summary>
        public class Device
        {
            public string serial, clinic, loginUrl, client, firmware;
            public bool? hide, rental;
            public DateTime rentalEnd;
            internal DateTime? attached, detached;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Device> devices;
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly string bodies;
        private int posted;
        private Thread thread;

        /// <summary>Port 0 takes a free port.</summary>
        public CloudStub(int port, string devicesFile, string bodiesFolder)
        {
            if (port == 0)
            {
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
            }
            Port = port;
            devices = JsonConvert.DeserializeObject<List<Device>>(File.ReadAllText(devicesFile)).ToDictionary(d => d.serial);
            bodies = Directory.CreateDirectory(bodiesFolder).FullName;
            posted = Directory.GetFiles(bodies, "*.pb").Length;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public int Port { get; }

        /// <summary>The device registry address for the program's setting.</summary>
        public string RegistryUrl => "http://127.0.0.1:" + Port + "/rest/";

        /// <summary>Whether a device's last notice was DEVICE_ATTACHED, so that its DEVICE_DETACHED may still be on its way.</summary>
        public bool AnyAttached => devices.Values.Any(d => d.attached != null && !(d.detached >= d.attached));

        public void Start()
        {
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
            thread.Join();
        }

        public static void Main(string[] args)
        {
            new CloudStub(int.Parse(args[0]), args[1], args[2]).Start();
            Console.WriteLine("Device registry at http://127.0.0.1:" + args[0] + "/rest/");
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    try { Answer(context.Request, context.Response); }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                        context.Response.StatusCode = 400;
                    }
                    context.Response.Close();
                }
                catch (ObjectDisposedException)
                {
                    // Stopped while answering: the response is gone with the listener.
                    return;
                }
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            string route = request.HttpMethod + " " + request.Url.AbsolutePath, serial = request.QueryString["machineSerialNumber"];
            if (route == "POST /rest/auth/applogin")
            {
                var login = JObject.Parse(Encoding.UTF8.GetString(body.ToArray()));
                if (string.IsNullOrEmpty((string)login["applicationId"]) || string.IsNullOrEmpty((string)login["apiKey"]))
                {
                    response.StatusCode = 401;
                    return;
                }
                string token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                response.AddHeader("Authorization", "Bearer " + token);
                return;
            }
            string authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !tokens.Contains(authorization.Substring(7)))
            {
                response.StatusCode = 401;
                return;
            }
            Device device;
            switch (route)
            {
                case "GET /rest/v2/jwt/installations":
                    if (!devices.TryGetValue(serial ?? "", out device))
                    {
                        response.StatusCode = 404;
                        return;
                    }
                    Json(response, 200, new { name = device.clinic, apiUrl = "http://127.0.0.1:" + Port + "/cloud/", device.loginUrl, clinicName = device.clinic });
                    return;
                case "GET /rest/v2/jwt/softwareupdates":
                    if (!devices.TryGetValue(serial ?? "", out device))
                    {
                        Json(response, 404, new { state = "ERROR", messages = new { errors = new[] { new { field = "machineSerialNumber", message = "not registered" } } } });
                        return;
                    }
                    Json(response, 200, new
                    {
                        clientSoftwareUpdate = Newer(device.client, request.QueryString["clientVersionNumber"]),
                        deviceFirmwareUpdate = Newer(device.firmware, request.QueryString["machineFirmwareVersion"])
                    });
                    return;
                case "POST /cloud/data/machines/device-events":
                    var deviceEvent = JObject.Parse(Encoding.UTF8.GetString(body.ToArray()));
                    if (!devices.TryGetValue((string)deviceEvent["serialNumber"] ?? "", out device))
                    {
                        response.StatusCode = 404;
                        return;
                    }
                    var type = (string)deviceEvent["eventType"];
                    if (type == "DEVICE_ATTACHED") device.attached = (DateTime)deviceEvent["timestamp"];
                    else if (type == "DEVICE_DETACHED") device.detached = (DateTime)deviceEvent["timestamp"];
                    else throw new ArgumentException("eventType " + type);
                    Json(response, 201, new
                    {
                        state = "OK",
                        payload = new
                        {
                            lastAttached = device.attached,
                            lastDetached = device.detached,
                            activeHomeUsePeriod = device.rental == null ? null : new { endTime = device.rentalEnd, rentalMode = device.rental.Value },
                            patientInfo = device.hide == null ? null : new { hideMeasurements = device.hide.Value }
                        }
                    });
                    return;
                case "POST /cloud/data/measurements":
                    if (request.ContentType != "application/x-protobuf")
                    {
                        response.StatusCode = 415;
                        return;
                    }
                    File.WriteAllBytes(Path.Combine(bodies, (++posted).ToString("D4") + ".pb"), body.ToArray());
                    response.StatusCode = 201;
                    return;
                default:
                    response.StatusCode = 404;
                    return;
            }
        }

        /// <summary>An update to the listed version when it is newer than the current one, compared by its numbers (V1.10 after V1.9).</summary>
        private static object Newer(string listed, string current)
        {
            long[] a = Numbers(listed), b = Numbers(current);
            int i = 0;
            while (i < Math.Min(a.Length, b.Length) && a[i] == b[i]) i++;
            bool newer = i < a.Length && (i == b.Length ? a.Skip(i).Any(n => n > 0) : a[i] > b[i]);
            return newer ? new { newVersionNumber = listed, userMessage = "Version " + listed + " is available." } : null;
        }

        private static long[] Numbers(string version)
        {
            string numbers = Regex.Match(version ?? "", @"\d+(\.\d+)*").Value;
            return numbers == "" ? new long[0] : numbers.Split('.').Select(long.Parse).ToArray();
        }

        private static void Json(HttpListenerResponse response, int status, object value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
