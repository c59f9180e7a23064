/*
 * Tests LibreOfficeAsService against an HttpListener on a free loopback port that plays the
 * conversion service. Serve records each request's source, compare and output query values in
 * calls, then lets answer do the work and build the JSON reply. The local and shared paths both
 * point at one temp folder, so the paths the service is sent are the very files the library wrote.
 * Tests check settings binding, both jobs and three failure paths; Dispose closes the listener and
 * deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Controllers;
using Xunit;

namespace QuaraNo.Cms.LibreOffice.Tests;

/// <summary>The library's jobs against a conversion service played by an HttpListener.</summary>
public class LibreOfficeAsServiceTests : IDisposable
{
    private readonly string shared = Directory.CreateTempSubdirectory().FullName;
    private readonly HttpListener listener = new();
    /// <summary>
    /// One entry per request as [source, compare, output]; compare is null for a PDF conversion.
    /// </summary>
    private readonly List<string?[]> calls = [];
    private readonly LibreOfficeAsServiceOptions options;
    private readonly CmsTemporaryFileService temporary;
    private readonly CmsRequestContext context;
    private readonly LibreOfficeAsService service;

    /// <summary>The service's work: by default the inputs' texts joined by '|' at the output path.</summary>
    private Func<string?[], string> answer = paths =>
    {
        // OfType drops the null compare, so a conversion of "report" writes "report", and a
        // compare of "report" and "report2" writes "report|report2".
        File.WriteAllText(paths[2]!, string.Join('|', paths[..2].OfType<string>().Select(File.ReadAllText)));
        return """{"succes":true}""";
    };

    public LibreOfficeAsServiceTests()
    {
        // Port 0 lets the system pick a free port, which is released again so HttpListener can
        // bind it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        // Runs in the background and is not awaited; the loop ends once the listener stops
        // listening.
        _ = Serve();
        // Kept as a field so a test can change LibreOfficeSharedPath after the service is built.
        options = new() { LibreOfficeLocalPath = shared, LibreOfficeSharedPath = shared, ServiceHostname = "localhost", ServicePort = port };
        temporary = new CmsTemporaryFileService(Path.Combine(shared, "temporary"));
        context = new CmsRequestContext(new ServiceCollection()
            .AddSingleton<ILibreOfficeAsServiceOptions>(options)
            .AddSingleton<ILogger<LibreOfficeAsService>>(NullLogger<LibreOfficeAsService>.Instance)
            .AddSingleton(temporary)
            .AddSingleton<LibreOfficeAsService>()
            .BuildServiceProvider());
        service = context.GetService<LibreOfficeAsService>();
    }

    public void Dispose()
    {
        listener.Close();
        Directory.Delete(shared, true);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            var http = await listener.GetContextAsync();
            var query = http.Request.QueryString;
            string?[] paths = [query["source"], query["compare"], query["output"]];
            calls.Add(paths);
            string body;
            // A throwing answer, such as reading an input that is absent, becomes a failure body
            // carrying the exception's message.
            try { body = answer(paths); }
            catch (Exception ex) { body = JsonSerializer.Serialize(new { succes = false, error = ex.Message }); }
            // The status only mirrors the body; the library's Get reads the JSON whatever the
            // status.
            http.Response.StatusCode = body.Contains("true") ? 200 : 500;
            await http.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            http.Response.Close();
        }
    }

    /// <summary>An upload in the temporary folder holding its name without extension.</summary>
    private TemporaryFile Upload(string name, bool byId = false)
    {
        var id = Guid.NewGuid().ToString();
        var file = new FileInfo(Path.Combine(temporary.Directory.FullName, id));
        // The content is the name without extension, so "report.docx" holds "report", which lets
        // the output show which inputs were used.
        File.WriteAllText(file.FullName, Path.GetFileNameWithoutExtension(name));
        // With byId the upload has no FileInfo, so GetFileInfo must find it by Id in the temporary
        // folder.
        return byId ? new TemporaryFile(name, Id: id) : new TemporaryFile(name, file);
    }

    [Fact]
    public void SettingsReadTheirSectionAndKeepDefaultsForAbsentKeys()
    {
        // No libreoffice_local_path key is given, so the default "/files" must survive, and "8080"
        // must be converted to an int port.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["libreoffice:libreoffice_shared_path"] = "/shared",
            ["libreoffice:service_hostname"] = "office",
            ["libreoffice:service_port"] = "8080",
        }).Build();
        var settings = new LibreOfficeAsServiceOptions(configuration);
        Assert.Equal(
            ("/files", "/shared", "office", 8080),
            (settings.LibreOfficeLocalPath, settings.LibreOfficeSharedPath, settings.ServiceHostname, settings.ServicePort));
    }

    [Fact]
    public void ConvertToPdfHandsOnThePdfTheServiceWrote()
    {
        var activity = service.ConvertToPdf(context, Upload("report.docx"));
        var source = calls.Single()[0]!;
        // The job works in a fresh 36-character GUID folder under the shared path and keeps the
        // upload's extension.
        Assert.Matches($"^{Regex.Escape(shared)}/[0-9a-f-]{{36}}/source\\.docx$", source);
        Assert.Equal(
            ("report", "application/pdf", "output.pdf"),
            (File.ReadAllText(activity.TemporaryFile.FullName), activity.Mimetype, activity.Filename));
        // The job folder must be removed once the PDF has been handed on.
        Assert.False(Directory.Exists(Path.GetDirectoryName(source)));
    }

    [Fact]
    public void CreateCompareFileHandsOnTheDeltaPdfNamedAfterTheSource()
    {
        // The second upload goes by Id, so both ways of locating an upload are exercised in one
        // call.
        var activity = service.CreateCompareFile(context, Upload("report.docx"), Upload("report2.docx", byId: true));
        var directory = Path.GetDirectoryName(calls.Single()[0]);
        Assert.Equal($"{directory}/source.docx|{directory}/compare.docx|{directory}/output.pdf", string.Join('|', calls.Single()));
        Assert.Equal(
            ("report|report2", "application/pdf", "report-delta.pdf"),
            (File.ReadAllText(activity.TemporaryFile.FullName), activity.Mimetype, activity.Filename));
        Assert.False(Directory.Exists(directory));
    }

    [Fact]
    public void FailuresThrowTheirReasonAndLeaveNoFolder()
    {
        // The service's own error text must surface as the exception message, with the job folder
        // still removed.
        answer = _ => """{"succes":false,"error":"Cannot load source"}""";
        Assert.Equal("Cannot load source", Assert.Throws<Exception>(() => service.ConvertToPdf(context, Upload("a.docx"))).Message);
        Assert.False(Directory.Exists(Path.GetDirectoryName(calls.Last()[0])));
        // Reporting success without writing the output must still fail.
        answer = _ => """{"succes":true}""";
        Assert.Equal("Outputfile does not exist", Assert.Throws<Exception>(() => service.CreateCompareFile(context, Upload("a.docx"), Upload("b.docx"))).Message);
        Assert.False(Directory.Exists(Path.GetDirectoryName(calls.Last()[0])));
        options.LibreOfficeSharedPath = Path.Combine(shared, "missing");
        Assert.Equal("Shared directory does not exist", Assert.Throws<Exception>(() => service.ConvertToPdf(context, Upload("a.docx"))).Message);
        // A missing shared folder fails before any request is sent, so only the two earlier calls
        // are recorded.
        Assert.Equal(2, calls.Count);
    }
}
