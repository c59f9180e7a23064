/*
 * Runs one LibreOffice job from the command line as a CMS controller would. It reads
 * appsettings.json and registers the options, console logging, a temporary-file service under the
 * system temp folder and LibreOfficeAsService. It then resolves the service through a request
 * context, runs "convert" or "compare" on the given paths and prints the result's path, mimetype
 * and filename.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Controllers;
using QuaraNo.Cms.LibreOffice;

// The caller's part, as a CMS controller plays it: settings, services, request context, then one job.
var configuration = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build();
using var services = new ServiceCollection()
    .AddSingleton<ILibreOfficeAsServiceOptions>(new LibreOfficeAsServiceOptions(configuration))
    .AddLogging(logging => logging.AddConsole())
    .AddSingleton(new CmsTemporaryFileService(Path.Combine(Path.GetTempPath(), "cms-temporary")))
    .AddSingleton<LibreOfficeAsService>()
    .BuildServiceProvider();
var context = new CmsRequestContext(services);
var service = context.GetService<LibreOfficeAsService>();
// Sets the FileInfo, so GetFileInfo returns this file itself rather than looking up an Id in the
// temporary folder.
TemporaryFile Upload(string path) => new(Path.GetFileName(path), new FileInfo(path));
try
{
    var activity = args switch
    {
        ["convert", var file] => service.ConvertToPdf(context, Upload(file)),
        ["compare", var source, var compare] => service.CreateCompareFile(context, Upload(source), Upload(compare)),
        _ => null,
    };
    // Any other argument shape ends with exit code 2, and a throwing job ends with exit code 1 and
    // its message.
    if (activity is null)
    {
        Console.WriteLine("usage: convert FILE\n       compare SOURCE COMPARE");
        return 2;
    }
    Console.WriteLine($"{activity.TemporaryFile.FullName}\n{activity.Mimetype}\n{activity.Filename}");
    return 0;
}
catch (Exception ex)
{
    Console.WriteLine(ex.Message);
    return 1;
}
