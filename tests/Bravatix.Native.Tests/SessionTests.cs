/*
 * Checks NativeApiClient's session calls and SessionStore against a FakeServer that answers with
 * queued replies and records the last request it received. A login posts the credentials and keeps
 * the returned token and user, and later calls send that token as a bearer header. Refused or
 * failing answers become HttpRequestException, carrying either the server's message or a fixed
 * text for the status. SessionStore writes the token, server address and cached session to a JSON
 * file, and clearing it blanks the token and cached session but keeps the username.
 */
using System.Net.Http;
using System.Text.Json;
using Bravatix.Native.Models;
using Bravatix.Native.Services;

namespace Bravatix.Native.Tests;

public class SessionTests
{
    [Fact]
    public async Task Login_posts_credentials_then_sends_the_token_as_bearer()
    {
        // Two replies are queued because the test makes two requests: the first answers the login
        // and the second answers the GetMeAsync call that checks the token is reused.
        using var server = new FakeServer()
            .Reply(200, """{"token":"tok-1","user":{"id":7,"username":"kasir","is_admin":false,"permissions":{"pos":true}},"navigation":{"home_module":"pos","divisions":[{"key":"sales","label":"Sales","items":[{"label":"POS","native_module":"pos"}]}]}}""")
            .Reply(200, """{"user":{"id":7,"username":"kasir"},"navigation":{"divisions":[]}}""");
        var api = new NativeApiClient(server.Url);

        var login = await api.LoginAsync("kasir", "rahasia");

        Assert.Equal("POST", server.Last.Method);
        Assert.Equal("/api/native/v1/login", server.Last.Path);
        // The body is parsed rather than compared as text, so field order and extra fields do not
        // matter. Platform is not a LoginAsync argument, so the client adds desktop itself.
        using (var body = JsonDocument.Parse(server.Last.Body))
        {
            Assert.Equal("kasir", body.RootElement.GetProperty("username").GetString());
            Assert.Equal("rahasia", body.RootElement.GetProperty("password").GetString());
            Assert.Equal("desktop", body.RootElement.GetProperty("platform").GetString());
        }
        Assert.Equal("tok-1", login.Token);
        Assert.True(login.User.Permissions.Pos);
        Assert.Equal("pos", login.Navigation.Divisions[0].Items[0].NativeModule);
        Assert.Equal(7, api.CurrentUser?.Id);

        // No SetToken call comes between the login and this request, so the bearer header shows
        // that LoginAsync stored the token.
        await api.GetMeAsync();
        Assert.Equal("/api/native/v1/me", server.Last.Path);
        Assert.Equal("Bearer tok-1", server.Last.Authorization);
    }

    [Fact]
    public async Task Refused_login_raises_the_servers_message()
    {
        using var server = new FakeServer().Reply(422, """{"message":"Username atau password salah."}""");
        var api = new NativeApiClient(server.Url);

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.LoginAsync("kasir", "salah"));

        Assert.Equal("Username atau password salah.", ex.Message);
        // A refused login leaves CurrentUser null, so a failed attempt does not look signed in.
        Assert.Null(api.CurrentUser);
    }

    [Fact]
    public async Task Failing_answer_without_a_message_gives_the_status_text()
    {
        // A 401 with an empty body has no message to read, so the client falls back to its own
        // text for that status and keeps StatusCode on the exception.
        using var server = new FakeServer().Reply(401, "");
        var api = new NativeApiClient(server.Url);
        api.SetToken("old");

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetMeAsync());

        Assert.Equal("Sesi berakhir. Silakan masuk lagi.", ex.Message);
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, ex.StatusCode);
    }

    [Fact]
    public void Session_is_saved_restored_and_cleared_keeping_the_username()
    {
        // A new GUID folder under the temp path keeps test runs apart. Nothing creates this folder
        // here, so Save has to create it.
        var path = Path.Combine(Path.GetTempPath(), "bx-session-" + Guid.NewGuid().ToString("N"), "session.json");
        var store = new SessionStore(path);
        // Load on a file that does not exist yet returns null instead of throwing.
        Assert.Null(store.Load());

        store.Save("tok-9", "http://127.0.0.1:9/", "gudang", new SessionResponse
        {
            User = new UserPayload { Id = 3, Username = "gudang", Division = "warehouse" },
            Navigation = new NavigationPayload { HomeModule = "logistics-warehouse" },
        });
        // A second store on the same path reads what the first one wrote, so the data is read from
        // the file and not from the instance.
        var restored = new SessionStore(path).Load();

        Assert.NotNull(restored);
        Assert.Equal("tok-9", restored!.Token);
        Assert.Equal("http://127.0.0.1:9/", restored.ServerUrl);
        Assert.Equal("logistics-warehouse", restored.CachedSession?.Navigation.HomeModule);

        // After Clear, Load still returns an object with an empty token, no cached session and the
        // same username.
        store.Clear();
        var cleared = store.Load();
        Assert.Equal(string.Empty, cleared?.Token);
        Assert.Null(cleared?.CachedSession);
        Assert.Equal("gudang", cleared?.Username);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
