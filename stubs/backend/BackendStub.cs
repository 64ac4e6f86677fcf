// Stands in for the TalroVia server: the endpoints the app, the upload, the agent's dashboard
// identity, the diagnostics report and the updater call, over the in-memory BackendStore.
using System.Text.Json;
using System.Text.RegularExpressions;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.Util;

namespace TalroVia.Stubs.Backend;

/// <summary>
/// Builds the stand-in. Arguments: <c>--urls</c> (where it listens), <c>--data file.json</c>
/// (accounts and issued codes), <c>--updates dir</c> (served under /downloads, with version.json).
/// </summary>
public static class BackendStub
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var store = BackendStore.Load(builder.Configuration["data"]);
        var updatesDir = builder.Configuration["updates"];
        builder.Services.AddSingleton(store);
        var app = builder.Build();

        app.MapPost("/api/onboard/trial-signup", (TrialSignupRequest req) =>
        {
            lock (store)
            {
                if (string.IsNullOrWhiteSpace(req.PracticeName))
                    return Reject(new TrialSignupResponse { Error = "Enter your practice name." });
                if (!Regex.IsMatch(req.Email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                    return Reject(new TrialSignupResponse { Error = "Enter a valid work email." });
                if (store.PracticeByEmail(req.Email) is not null)
                    return Reject(new TrialSignupResponse { Error = "That email already has a TalroVia account. Log in instead." }, 409);

                var practice = new BackendStore.Practice { Name = req.PracticeName.Trim(), OwnerEmail = req.Email.Trim() };
                var code = BackendStore.NewCode();
                store.Practices.Add(practice);
                store.Codes[code] = new BackendStore.IssuedCode
                {
                    Code = code,
                    CustomerName = practice.Name,
                    PracticeManagementSystem = req.Software,
                    CollectorType = req.Software,
                    DataMode = "schema-only",
                    PracticeId = practice.Id,
                };
                return Results.Json(new TrialSignupResponse
                {
                    Ok = true,
                    Code = code,
                    TrialEndsAt = DateTimeOffset.UtcNow.AddDays(14).ToString("O"),
                });
            }
        });

        app.MapPost("/api/onboard/activate", (ActivateRequest req, HttpRequest http) =>
        {
            lock (store)
            {
                var code = store.FindCode(req.Code);
                if (code is null)
                    return Reject(new ActivationResponse { Error = "We could not find that activation code." }, 404);
                if (code.Status == "blocked")
                    return Reject(new ActivationResponse { Error = "This activation code is no longer active." }, 403);
                var practice = store.PracticeFor(code);
                practice.Code = code.Code;
                return Results.Json(IssueAgent(store, practice, http));
            }
        });

        app.MapPost("/api/agent/login", (AgentLoginRequest req, HttpRequest http) =>
        {
            lock (store)
            {
                var practice = store.PracticeByEmail(req.Email);
                if (practice?.Password is null || practice.Password != req.Password)
                    return Reject(new ActivationResponse { Error = "That email and password don't match a TalroVia account." }, 401);
                return Results.Json(IssueAgent(store, practice, http));
            }
        });

        app.MapPost("/api/onboard/validate-code", (ValidateCodeRequest req) =>
        {
            lock (store)
            {
                var code = store.FindCode(req.OnboardCode);
                return code?.Status switch
                {
                    null => Reject(new ValidateCodeResponse { CodeStatus = "unknown", Message = "We could not find that activation code." }, 404),
                    "consumed" => Reject(new ValidateCodeResponse { CodeStatus = "consumed", Message = "This code has already completed its setup." }, 409),
                    "blocked" => Reject(new ValidateCodeResponse { CodeStatus = "blocked", Message = "This activation code is no longer active." }, 403),
                    _ => Results.Json(new ValidateCodeResponse
                    {
                        Valid = true,
                        CodeStatus = "valid",
                        Token = BackendStore.NewToken(),
                        CustomerName = code.CustomerName,
                        PracticeManagementSystem = code.PracticeManagementSystem,
                        CollectorType = code.CollectorType,
                        DataMode = code.DataMode,
                    }),
                };
            }
        });

        app.MapPost("/api/onboard/sessions/start", (StartSessionRequest req, HttpRequest http) =>
        {
            lock (store)
            {
                var code = store.FindCode(req.OnboardCode);
                if (code?.Status != "valid")
                    return Results.Json(new { error = "This code cannot start a setup session." }, statusCode: 400);
                var session = new BackendStore.Session(BackendStore.NewId("ses_"), BackendStore.NewId("upl_"), code.Code);
                store.Sessions[session.SessionId] = session;
                return Results.Json(new StartSessionResponse
                {
                    SessionId = session.SessionId,
                    UploadId = session.UploadId,
                    UploadUrl = BaseUrl(http) + "/uploads/" + session.UploadId,
                });
            }
        });

        app.MapPut("/uploads/{uploadId}", async (string uploadId, HttpRequest http) =>
        {
            using var body = new MemoryStream();
            await http.Body.CopyToAsync(body);
            lock (store)
            {
                if (!store.Sessions.Values.Any(s => s.UploadId == uploadId)) return Results.NotFound();
                store.Uploads[uploadId] = body.ToArray();
                return Results.Ok();
            }
        });

        app.MapPost("/api/onboard/sessions/complete", (CompleteSessionRequest req) =>
        {
            lock (store)
            {
                if (!store.Sessions.TryGetValue(req.SessionId, out var session) || session.UploadId != req.UploadId)
                    return Results.Json(new { error = "Unknown session." }, statusCode: 404);
                if (!store.Uploads.TryGetValue(session.UploadId, out var bytes)
                    || bytes.LongLength != req.PayloadSize
                    || Hashing.Sha256Hex(bytes) != req.PayloadHash)
                    return Results.Json(new { error = "The upload does not match its hash and size." }, statusCode: 400);
                store.FindCode(session.Code)!.Status = "consumed";
                return Results.Json(new CompleteSessionResponse
                {
                    ConfirmationId = BackendStore.NewId("cnf_").ToUpperInvariant(),
                    CompletedAt = DateTimeOffset.UtcNow.ToString("O"),
                });
            }
        });

        app.MapPost("/api/agent/rebind", (AgentRebindRequest req) =>
        {
            lock (store)
            {
                var practice = store.PracticeByEmail(req.Email);
                if (practice?.Password is null || practice.Password != req.Password)
                    return Reject(new AgentRebindResponse { Error = "That password doesn't match your TalroVia dashboard." }, 401);
                practice.DatabaseMismatch = false;
                return Results.Json(new AgentRebindResponse { Ok = true });
            }
        });

        app.MapGet("/agent/v1/whoami", (HttpRequest http) =>
        {
            lock (store)
            {
                var practice = store.PracticeByToken(Bearer(http));
                return practice is null
                    ? Results.Unauthorized()
                    : Results.Json(new { practiceName = practice.Name, codePrefix = practice.Code is null ? null : Hashing.MaskCode(practice.Code), practice.DatabaseMismatch });
            }
        });

        app.MapPost("/agent/v1/diagnostics", (JsonElement report, HttpRequest http) =>
        {
            lock (store)
            {
                var practice = store.PracticeByToken(Bearer(http));
                if (practice is null) return Results.Unauthorized();
                store.Reports.Add((practice.Id, report));
                return Results.Json(new { ok = true });
            }
        });

        app.MapGet("/downloads/{file}", (string file) =>
        {
            var path = updatesDir is null || Path.GetFileName(file) != file ? null : Path.Combine(Path.GetFullPath(updatesDir), file);
            if (path is null || !File.Exists(path)) return Results.NotFound();
            return Results.File(path, file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream");
        });

        return app;
    }

    private static ActivationResponse IssueAgent(BackendStore store, BackendStore.Practice practice, HttpRequest http)
    {
        var token = BackendStore.NewToken();
        store.AgentTokens[token] = practice.Id;
        var baseUrl = BaseUrl(http);
        return new ActivationResponse
        {
            Ok = true,
            PracticeId = practice.Id,
            AgentToken = token,
            ApiUrl = baseUrl,
            DashboardUrl = baseUrl + "/dashboard/" + practice.Id,
            OwnerEmail = practice.OwnerEmail,
        };
    }

    private static IResult Reject<T>(T body, int status = 400) => Results.Json(body, statusCode: status);

    private static string BaseUrl(HttpRequest http) => $"{http.Scheme}://{http.Host}";

    private static string? Bearer(HttpRequest http)
    {
        var header = http.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }
}
