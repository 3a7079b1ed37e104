/*
 * Pins down how diagnostics are scrubbed and parsed: the redactor's masking of URLs, free text and
 * headers, the parsing of three console event shapes into one log record, and the network
 * assembler that joins request, response and completion events by request id. Inputs are written
 * as raw JSON and turned into elements by the Json helper, so each parser sees exactly the shape
 * shown in the test.
 */
using System.Text.Json;
using Argan.Core.Diagnostics;

namespace Argan.Core.Tests;

public class DiagnosticsRulesTests
{
    /// <summary>
    /// Expected values are built from the redactor's own placeholder, so the tests do not depend on
    /// its exact text.
    /// </summary>
    private const string Masked = DiagnosticsRedactor.Placeholder;

    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void RedactorMasksQueryValuesTokensAndCredentialHeadersAndCapsText()
    {
        // The query value is replaced by a fixed escaped mask, the fragment is dropped, and the
        // valueless flag parameter is kept as it is.
        Assert.Equal("https://app.test/cart?session=%E2%80%A2%E2%80%A2%E2%80%A2&flag",
            DiagnosticsRedactor.RedactUrl("https://app.test/cart?session=abc123&flag#top"));

        // Three kinds of secret each collapse into one placeholder: the Bearer token, the whole
        // api_key=value pair, and the dotted token starting with eyJ.
        var text = DiagnosticsRedactor.RedactText("call with Bearer abc.def and api_key=s3cr3t then eyJhbGciOiJIUzI1NiJ9.payload");
        Assert.Equal($"call with {Masked} and {Masked} then {Masked}", text);
        // A 5000-character input is cut to MaxTextLength and then gets the truncation suffix, so
        // the result is longer than the cap by the suffix length.
        Assert.Equal(DiagnosticsRedactor.MaxTextLength + "…[truncated]".Length,
            DiagnosticsRedactor.RedactText(new string('a', 5000)).Length);

        // Cookie is masked by its name alone, X-Trace because its value holds token=, and Accept
        // is left alone.
        var headers = DiagnosticsRedactor.RedactHeaders(new Dictionary<string, string>
        {
            ["Cookie"] = "opaque", ["X-Trace"] = "token=abc", ["Accept"] = "text/html",
        });
        Assert.Equal(new Dictionary<string, string> { ["Cookie"] = Masked, ["X-Trace"] = Masked, ["Accept"] = "text/html" }, headers);
    }

    [Fact]
    public void ParserReadsEachConsoleEventKindRedacted()
    {
        var console = CdpEventParser.ParseConsoleApiCalled(Json("""
            {"type":"warning","args":[{"type":"string","value":"token=abc"},{"type":"number","value":3},{"type":"object","description":"Object"}],
             "stackTrace":{"callFrames":[{"url":"https://app.test/app.js?v=1","lineNumber":11}]}}
            """));
        Assert.Equal(new CapturedConsoleLog(CapturedConsoleLevel.Warn, $"{Masked} 3 Object", "https://app.test/app.js?v=%E2%80%A2%E2%80%A2%E2%80%A2",
            12, CapturedConsoleSource.Console, null), console);
        // An assert call is reported as Error, and a call with no args gives no record at all.
        Assert.Equal(CapturedConsoleLevel.Error, CdpEventParser.ParseConsoleApiCalled(Json("""{"type":"assert","args":[{"value":"x"}]}"""))!.Level);
        Assert.Null(CdpEventParser.ParseConsoleApiCalled(Json("""{"type":"log","args":[]}""")));

        var exception = CdpEventParser.ParseExceptionThrown(Json("""
            {"exceptionDetails":{"text":"Uncaught","url":"https://app.test/app.js","lineNumber":4,
             "exception":{"type":"object","description":"TypeError: x is undefined"}}}
            """));
        Assert.Equal(new CapturedConsoleLog(CapturedConsoleLevel.Error, "TypeError: x is undefined", "https://app.test/app.js",
            5, CapturedConsoleSource.Exception, null), exception);
        // Without an exception object the outer text is used instead.
        Assert.Equal("Uncaught", CdpEventParser.ParseExceptionThrown(Json("""{"exceptionDetails":{"text":"Uncaught"}}"""))!.Text);

        var entry = CdpEventParser.ParseLogEntry(Json("""
            {"entry":{"source":"network","level":"verbose","text":"Failed to load","url":"https://app.test/x"}}
            """));
        // verbose maps to Debug; a log entry without a line number keeps null rather than guessing
        // one.
        Assert.Equal(new CapturedConsoleLog(CapturedConsoleLevel.Debug, "Failed to load", "https://app.test/x", null,
            CapturedConsoleSource.Browser, null), entry);
        // An event with no entry yields null instead of throwing.
        Assert.Null(CdpEventParser.ParseLogEntry(Json("{}")));
    }

    [Fact]
    public void AssemblerReportsErrorStatusesAndFailuresButNotSuccesses()
    {
        var assembler = new NetworkAssembler();
        // One request template is reused: ID is replaced by each name so the four requests differ
        // only in id and URL.
        foreach (var id in new[] { "ok", "missing", "refused", "blocked" })
            assembler.RequestWillBeSent(Json("""
                {"requestId":"ID","type":"Fetch","timestamp":10.0,
                 "request":{"method":"POST","url":"https://api.test/ID?key=v","headers":{"Authorization":"Bearer abc","Accept":"*/*"}}}
                """.Replace("ID", id)));
        assembler.ResponseReceived(Json("""{"requestId":"ok","response":{"status":200,"mimeType":"text/plain","headers":{}}}"""));
        assembler.ResponseReceived(Json("""
            {"requestId":"missing","response":{"status":404,"mimeType":"text/html","headers":{"Set-Cookie":"a=b"},"encodedDataLength":120}}
            """));
        // Responses alone finish nothing, so all four are still in flight.
        Assert.Equal(4, assembler.InflightCount);

        // A 200 that finishes is not reported, though it still leaves the in-flight set.
        Assert.Null(assembler.LoadingFinished(Json("""{"requestId":"ok","timestamp":10.1}""")));
        var missing = assembler.LoadingFinished(Json("""{"requestId":"missing","timestamp":10.25,"encodedDataLength":300}"""));
        // Duration is (10.25 − 10.0) × 1000 = 250 ms; the with expression clears headers and size
        // so the rest is compared in one go, and those three are checked below.
        Assert.Equal(new CapturedNetworkRequest("missing", "POST", "https://api.test/missing?key=%E2%80%A2%E2%80%A2%E2%80%A2", "Fetch", 404,
            "text/html", 250, false, null, 10.0), missing! with { RequestHeaders = null, ResponseHeaders = null, ResponseSize = null });
        // The size comes from the finish event's 300, not the 120 on the response.
        Assert.Equal(300, missing.ResponseSize);
        Assert.Equal(new Dictionary<string, string> { ["Authorization"] = Masked, ["Accept"] = "*/*" }, missing.RequestHeaders);
        Assert.Equal(Masked, missing.ResponseHeaders!["Set-Cookie"]);

        var refused = assembler.LoadingFailed(Json("""{"requestId":"refused","timestamp":11.0,"errorText":"net::ERR_CONNECTION_REFUSED"}"""));
        Assert.True(refused!.Failed);
        // No response arrived, so status is null; duration is (11.0 − 10.0) × 1000 = 1000 ms.
        Assert.Equal(("net::ERR_CONNECTION_REFUSED", (int?)null, 1000.0), (refused.ErrorText, refused.Status, refused.DurationMs));
        // With no errorText, the blocked reason is reported as the error.
        Assert.Equal("mixed-content", assembler.LoadingFailed(Json("""{"requestId":"blocked","blockedReason":"mixed-content"}"""))!.ErrorText);
        // A second failure for an id already closed yields null, so nothing is reported twice.
        Assert.Null(assembler.LoadingFailed(Json("""{"requestId":"refused"}""")));
        Assert.Equal(0, assembler.InflightCount);
    }
}
