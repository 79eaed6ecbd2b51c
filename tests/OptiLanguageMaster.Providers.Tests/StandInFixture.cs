/*
 * Starts the stand-in for the outside services on a free loopback port, once for all provider
 * tests, and points the providers' base-address settings at it before any of them is created.
 */
using Microsoft.AspNetCore.Builder;
using OptiLanguageMaster.StandIn;

namespace OptiLanguageMaster.Providers.Tests;

public sealed class StandInFixture : IAsyncLifetime
{
    private readonly WebApplication _app = StandInServer.Create(["--urls", "http://127.0.0.1:0"]);

    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        await _app.StartAsync();
        BaseUrl = _app.Urls.Single();
        Environment.SetEnvironmentVariable("GOOGLE_TRANSLATE_BASE_URI", $"{BaseUrl}/language/translate/");
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", $"{BaseUrl}/v1");
        Environment.SetEnvironmentVariable("SMARTLING_BASE_URL", BaseUrl);
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}
