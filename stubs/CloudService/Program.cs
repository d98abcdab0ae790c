// Stand-in for the cloud services: starts CloudServiceHost on UNITY_CLOUD_SERVICES_URL (default http://127.0.0.1:5080)
// over the data folder given as the first argument (default: the data folder beside this project).
using CloudService;

var url = Environment.GetEnvironmentVariable("UNITY_CLOUD_SERVICES_URL") ?? "http://127.0.0.1:5080";
var data = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "../../../data");
await CloudServiceHost.Build(data, url).RunAsync();
