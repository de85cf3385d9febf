/*
 * Tests the launcher update check against a local TestServer: the banner and dialogs in the main
 * window, opening the download link, the once-a-day silent check, and version parsing. Each
 * instance points UpdateUrl at its own server and disposes the server before the base cleanup.
 * Because the base constructor writes today's stamp, silent checks run only where a test deletes
 * or backdates it.
 */
using System.Diagnostics;
using PririRel.Host.Services;

namespace PririRel.Host.Tests;

/// <summary>Jobs 13 and 14: the launcher update check and its banner.</summary>
public class SelfUpdateTests : HostTest
{
    private readonly TestServer _server = new();

    /// <summary>
    /// Runs after the base constructor and replaces its update URL with this test's server.
    /// </summary>
    public SelfUpdateTests() => WriteSettings(Path.Combine(Work, "missing-catalog.json"), _server.Url + "version.json");

    public override void Dispose()
    {
        _server.Dispose();
        base.Dispose();
    }

    [AvaloniaFact]
    public async Task The_check_shows_the_banner_or_a_dialog()
    {
        // The version sits under a result wrapper, and info is appended to the banner text.
        _server.Body = """{"result": {"version": "99.0.0", "info": "新功能", "url": "http://127.0.0.1:9/x.zip"}}""";
        // Removing the stamp lets the silent start-up check run; afterwards the stamp must hold
        // today's date.
        File.Delete(AppPaths.UpdateStampPath);
        var vm = await StartAsync();
        var window = ShowWindow(vm);

        WaitFor(() => vm.IsSelfUpdateBannerVisible);
        Assert.Equal($"发现更新：99.0.0（当前 v{HostInfo.Version}）新功能", vm.SelfUpdateBannerText);
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), File.ReadAllText(AppPaths.UpdateStampPath));

        _server.Body = $$$"""{"version": "{{{HostInfo.Version}}}"}""";
        // A forced check waits on a dialog, so the command is started first, then the dialog is
        // answered, then the task is awaited.
        var upToDate = vm.ForceCheckSelfUpdateCommand.ExecuteAsync(null);
        AnswerDialog(window, "当前已是最新版本", "确定");
        await upToDate;
        Assert.False(vm.IsSelfUpdateBannerVisible);

        // A reply that is not JSON must end in the failure dialog, not an exception.
        _server.Body = "<html>";
        var failed = vm.ForceCheckSelfUpdateCommand.ExecuteAsync(null);
        AnswerDialog(window, "检查更新失败", "确定");
        await failed;
    }

    [AvaloniaFact]
    public async Task The_banner_opens_http_links_with_the_system_opener_and_hides()
    {
        var bin = Directory.CreateDirectory(Path.Combine(Work, "bin")).FullName;
        var opened = Path.Combine(Work, "opened.txt");
        var opener = Path.Combine(bin, "xdg-open");
        // A shell script named xdg-open is put first on PATH and appends each URL it receives to
        // opened.txt, recording what the banner launched.
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> {opened}\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var vm = await StartAsync();
            // Both links hide the banner, but only the http link may reach the opener; the ftp
            // link must not.
            foreach (var url in new[] { "ftp://127.0.0.1/x.zip", "http://127.0.0.1:9/launcher.zip" })
            {
                _server.Body = $$$"""{"data": {"version": "99.0.0", "url": "{{{url}}}"}}""";
                await vm.ForceCheckSelfUpdateCommand.ExecuteAsync(null);
                Assert.True(vm.IsSelfUpdateBannerVisible);
                vm.DownloadSelfUpdateCommand.Execute(null);
                Assert.False(vm.IsSelfUpdateBannerVisible);
            }

            WaitFor(() => File.Exists(opened));
            // Gives any late write time to land before checking that the file holds only the http
            // URL.
            Thread.Sleep(200);
            Assert.Equal(["http://127.0.0.1:9/launcher.zip"], File.ReadAllLines(opened));

            await vm.ForceCheckSelfUpdateCommand.ExecuteAsync(null);
            vm.DismissSelfUpdateCommand.Execute(null);
            Assert.False(vm.IsSelfUpdateBannerVisible);
        }
        finally
        {
            // PATH is restored even if an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task The_silent_check_runs_once_a_day_and_a_forced_check_always()
    {
        _server.Body = """{"version": "0.1"}""";
        var service = new SelfUpdateService(new HttpClient(), _server.Url);

        // The base constructor's stamp for today makes an unforced check skip without sending a
        // request; force ignores the stamp.
        Assert.Equal(SelfUpdateService.CheckResult.Skipped, await service.CheckAsync());
        Assert.Equal(0, _server.Requests);
        Assert.Equal(SelfUpdateService.CheckResult.UpToDate, await service.CheckAsync(force: true));

        // Yesterday's stamp allows one silent check, which writes today's stamp, so the next
        // silent check skips; that makes two requests in total.
        File.WriteAllText(AppPaths.UpdateStampPath, DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"));
        Assert.Equal(SelfUpdateService.CheckResult.UpToDate, await service.CheckAsync());
        Assert.Equal(SelfUpdateService.CheckResult.Skipped, await service.CheckAsync());
        Assert.Equal(2, _server.Requests);
    }

    [Fact]
    public async Task Versions_compare_by_number_and_may_be_wrapped()
    {
        var service = new SelfUpdateService(new HttpClient(), _server.Url);
        var host = Version.Parse(HostInfo.Version);
        var next = $"{host.Major}.{host.Minor + 1}";
        // Accepted shapes: a bare object or a data or result wrapper, a leading v, an ignored
        // _suffix, a Ver key, and data skipped in favour of result when data is not an object; a
        // body with no version fails.
        var cases = new (string body, SelfUpdateService.CheckResult result)[]
        {
            ($$$"""{"version": "v{{{host.Major}}}.{{{host.Minor}}}.{{{host.Build + 1}}}"}""", SelfUpdateService.CheckResult.HasUpdate),
            ($$$"""{"data": {"version": "{{{HostInfo.Version}}}_20991231"}}""", SelfUpdateService.CheckResult.UpToDate),
            ($$$"""{"result": {"Ver": "{{{next}}}"}}""", SelfUpdateService.CheckResult.HasUpdate),
            ($$$"""{"data": "x", "result": {"version": "{{{host.Major}}}.{{{host.Minor}}}"}}""", SelfUpdateService.CheckResult.UpToDate),
            ("""{"data": {"info": "no version"}}""", SelfUpdateService.CheckResult.Failed),
        };
        foreach (var (body, result) in cases)
        {
            _server.Body = body;
            // Pairs each body with its result so a failed assertion shows which case broke.
            Assert.Equal((body, result), (body, await service.CheckAsync(force: true)));
        }
    }
}
