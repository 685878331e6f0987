/*
 * Runs the HTTP OCR engine against a real python3 service on a free loopback port, rendering text
 * cards as PNGs and reading them back through IOcrAppService. OcrServiceFixture picks the port,
 * points Ocr:BaseUrl at it, starts the script found above the test binaries and waits until the
 * port accepts connections. ExtractCardAsync draws the requested lines and deletes the temp file
 * afterwards. ClosedOcrServiceFixture keeps the same URL but starts nothing, so calls hit a closed
 * port and fail as unavailable.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Melteria.Ris.Ocr;
using Melteria.Shared.Common;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Content;
using Xunit;

namespace Melteria.Ris;

/// <summary>Points the HTTP OCR engine at the tesseract stand-in service, started on a free port.</summary>
public class OcrServiceFixture : RisTestFixture, IDisposable
{
    /// <summary>
    /// Field initializers run before the base constructor, so the port is already chosen whenever
    /// the base fixture reads Overrides.
    /// </summary>
    private readonly int _port = FreePort();
    private readonly Process _service;

    public OcrServiceFixture()
    {
        if (!StartsService)
        {
            return;
        }
        var script = FindUp("stubs/ocr-service/ocr_service.py");
        _service = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --port {_port}"));
        // Polls up to 100 times at 100 ms, about ten seconds in all. If the service never answers,
        // the constructor still returns and the tests fail on their own calls.
        for (var i = 0; i < 100 && !Answers(_port); i++)
        {
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// When false, _service stays null, which Dispose allows for.
    /// </summary>
    protected virtual bool StartsService => true;

    protected override Dictionary<string, string> Overrides => new()
    {
        ["Ocr:UseFakeEngine"] = "false",
        ["Ocr:BaseUrl"] = $"http://127.0.0.1:{_port}"
    };

    /// <summary>Renders a card with the given lines and reads it through the app service.</summary>
    public async Task<ResultDto<OcrPatientIdResultDto>> ExtractCardAsync(params string[] lines)
    {
        var file = RenderCard(lines);
        try
        {
            return await WithUnitOfWorkAsync(sp => sp.GetRequiredService<IOcrAppService>()
                .ExtractPatientIdAsync(new RemoteStreamContent(File.OpenRead(file), "card.png")));
        }
        finally
        {
            File.Delete(file);
        }
    }

    // Draws the lines in black on a white PNG with python3-pil and the DejaVu font.
    private static string RenderCard(string[] lines)
    {
        var file = Path.Combine(Path.GetTempPath(), $"card-{Guid.NewGuid():N}.png");
        // The image is 640 by 240 grayscale on white, and line i is drawn at y = 40 + 100 * i. Two
        // lines sit at 40 and 140; a third would start at 240, the bottom edge.
        const string draw = "import sys\nfrom PIL import Image, ImageDraw, ImageFont\n" +
            "img = Image.new('L', (640, 240), 255); d = ImageDraw.Draw(img); f = ImageFont.truetype('DejaVuSans.ttf', 28)\n" +
            "for i, line in enumerate(sys.argv[2:]): d.text((30, 40 + 100 * i), line, font=f, fill=0)\n" +
            "img.save(sys.argv[1])";
        // ArgumentList passes each value as one argument without shell quoting. With -c, Python
        // sets sys.argv[0] to "-c", so sys.argv[1] is the output path and the card lines start at
        // sys.argv[2].
        var start = new ProcessStartInfo("/usr/bin/python3") { ArgumentList = { "-c", draw, file } };
        lines.ToList().ForEach(start.ArgumentList.Add);
        using var render = Process.Start(start);
        render.WaitForExit();
        // A non-zero exit, such as a missing font or PIL module, fails the test here instead of
        // passing on a broken image.
        Assert.Equal(0, render.ExitCode);
        return file;
    }

    public void Dispose()
    {
        // The process is killed only while it is still running, and is waited for so it is gone
        // before its handle is disposed.
        if (_service is { HasExited: false })
        {
            _service.Kill();
            _service.WaitForExit();
        }
        _service?.Dispose();
    }

    private static int FreePort()
    {
        // Binding port 0 lets the OS choose a free port, which is read back and then released for
        // the service to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static bool Answers(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static string FindUp(string relative)
    {
        // Climbs from the test output directory to the file-system root, throwing
        // FileNotFoundException when no ancestor holds the path.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, relative)))
            {
                return Path.Combine(dir.FullName, relative);
            }
        }
        throw new FileNotFoundException(relative);
    }
}

/// <summary>Nothing listens on the configured port: the service is not started.</summary>
public class ClosedOcrServiceFixture : OcrServiceFixture
{
    protected override bool StartsService => false;
}

public class OcrHttpEngineTests : IClassFixture<OcrServiceFixture>
{
    private readonly OcrServiceFixture _fixture;

    public OcrHttpEngineTests(OcrServiceFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Reads_the_national_id_and_splits_the_name_from_a_card()
    {
        // The first word becomes FirstName and the remaining words become LastName.
        var result = await _fixture.ExtractCardAsync("Mohamed Ahmed Ali", "29801011234567");

        Assert.True(result.IsSuccess);
        Assert.Equal("29801011234567", result.Value.NationalId);
        Assert.Equal("Mohamed", result.Value.FirstName);
        Assert.Equal("Ahmed Ali", result.Value.LastName);
    }

    [Fact]
    public async Task A_blank_image_fails_with_the_service_error()
    {
        // With no lines the card is blank, and the service's "No text" error comes back as the
        // single failure message.
        var result = await _fixture.ExtractCardAsync();

        Assert.True(result.IsFailed);
        Assert.Contains("No text", result.Errors.Single().Message);
    }
}

public class OcrHttpEngineUnreachableTests : IClassFixture<ClosedOcrServiceFixture>
{
    private readonly ClosedOcrServiceFixture _fixture;

    public OcrHttpEngineUnreachableTests(ClosedOcrServiceFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task A_service_that_does_not_answer_gives_a_failed_result()
    {
        // The port was free when chosen and nothing was started on it, so the connection is
        // refused.
        var result = await _fixture.ExtractCardAsync("Mohamed Ahmed Ali");

        Assert.True(result.IsFailed);
        Assert.Contains("unavailable", result.Errors.Single().Message);
    }
}
