/*
 * Drives the running site over HTTP as anonymous and signed-in clients through the profile pages,
 * profile and language edits, password change, picture upload and avatars, account closing and
 * user data download. Each test then checks the replies against SQLite rows read through the
 * fixture, the mails caught by its SMTP sink and files under the site folder. All tests share one
 * SiteFixture through the "site" collection, so each creates users with its own email address.
 * Changes to shared state, such as a trigger or a locale folder, are undone in finally blocks.
 * Post, Image and Width parse JSON replies, check the PNG content type and read image widths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Syncfusion.Server.Base;
using Syncfusion.Server.Base.DataClasses;
using Xunit;

namespace IdentityProvider.Tests
{
    /// <summary>Profile pages, profile edit and language, password change, avatar and picture, account closing, content files.</summary>
    [Collection("site")]
    public class ProfileTests
    {
        /// <summary>
        /// Password given to every user these tests create; sign-ins and the password change
        /// compare against it.
        /// </summary>
        private const string Password = "Secret#123";
        /// <summary>
        /// Bytes decoded from base64 and used as an uploaded image and as the body of a downloaded
        /// zip; the tests rely only on the upload endpoint accepting them and on the same bytes
        /// coming back.
        /// </summary>
        private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAIAAADwyuo0AAAAEElEQVR42mP4z8AARwzIHABvqgf5aN2vpwAAAABJRU5ErkJggg==");
        /// <summary>
        /// One running site shared by every test in the "site" collection.
        /// </summary>
        private readonly SiteFixture site;

        /// <summary>
        /// xUnit builds a new instance for each test and passes the same SiteFixture each time.
        /// </summary>
        public ProfileTests(SiteFixture site)
        {
            this.site = site;
        }

        [Fact]
        public async Task ProfilePagesShowTheUserAndTheLanguages()
        {
            // An anonymous request for the profile is redirected to the login page; only the start
            // of Location is checked, so a query after /login is allowed.
            Assert.StartsWith("/login", (await site.Client().GetAsync("/user/profile")).Headers.Location.OriginalString);
            var client = await site.SignedIn(site.AddUser("profile-pages@example.test", Password).Email, Password);
            // With no language set for the new user, each of the three pages shows the email in an
            // input value and en-US as the selected option.
            foreach (var url in new[] { "/user/profile", "/profile/edit", "/profile/notification-settings" })
            {
                var page = await client.GetStringAsync(url);
                Assert.Contains("value=\"profile-pages@example.test\"", page);
                Assert.Contains("<option selected=\"selected\" value=\"en-US\">", page);
            }

            Assert.Contains("name=\"oldPassword\"", await client.GetStringAsync("/profile/change-password"));
        }

        [Fact]
        public async Task ProfileEditIsStoredAndMailedAndLanguageSetsCookies()
        {
            var user = site.AddUser("profile-edit@example.test", Password);
            var client = await site.SignedIn(user.Email, Password);
            // The names are sent in lower case and stored capitalised word by word ("anne" →
            // "Anne", "van lee" → "Van Lee"), with DisplayName built as "First Last"; the JSON
            // reply carries the same first name.
            var json = await Post(client, "/user/updateuserprofile", "email", user.Email, "firstname", "anne", "lastname", "van lee", "mobile", "555");
            Assert.Equal("Anne", (string)json["Data"]["detail"]["firstName"]);
            var row = site.Query("SELECT FirstName, LastName, DisplayName, Contact FROM IdP_User WHERE Id = @p0", user.UserId).Rows[0];
            Assert.Equal(new object[] { "Anne", "Van Lee", "Anne Van Lee", "555" }, row.ItemArray);
            // WaitFor polls the sink for about ten seconds and returns null if no mail to that
            // address contains the text.
            Assert.NotNull(site.Mail.WaitFor(user.Email, "profile has been updated"));

            // The form names another account's email: the signed-in user's own profile is the one updated.
            var other = site.AddUser("profile-edit-other@example.test", Password);
            await Post(client, "/user/updateuserprofile", "email", other.Email, "firstname", "eve", "lastname", "x", "mobile", "666");
            // The other account keeps the "Test" first name given by AddUser and a null Contact,
            // while the signed-in user's row takes "Eve", capitalised from "eve".
            Assert.Equal(new object[] { "Test", DBNull.Value }, site.Query("SELECT FirstName, Contact FROM IdP_User WHERE Id = @p0", other.UserId).Rows[0].ItemArray);
            Assert.Equal("Eve", site.Query("SELECT FirstName FROM IdP_User WHERE Id = @p0", user.UserId).Rows[0][0]);

            // A token goes back only to a client site's address.
            site.AddTenant("http://tenant.example.test", "s", user.UserId);
            // AddTenant registered this host with the user as owner, so a returnurl on it comes
            // back unchanged with a non-empty access token.
            json = await Post(client, "/user/updateuserprofile", "email", user.Email, "firstname", "anne", "lastname", "lee", "mobile", "555", "returnurl", "http://tenant.example.test/app");
            Assert.Equal("http://tenant.example.test/app", (string)json["Data"]["returnUrl"]);
            Assert.NotEmpty((string)json["Data"]["accessToken"]);
            // A returnurl whose host has no tenant row gets neither a token nor a return URL: both
            // fields are null.
            json = await Post(client, "/user/updateuserprofile", "email", user.Email, "firstname", "anne", "lastname", "lee", "mobile", "555", "returnurl", "http://evil.example.test/app");
            Assert.Null(json["Data"]["accessToken"]);
            Assert.Null(json["Data"]["returnUrl"]);

            // An fr-FR folder is created under the site's locale folder before the request. The
            // fixture copies no locale folder, so the finally block deletes the whole locale
            // folder and restores the starting state.
            var locale = Path.Combine(site.SiteDir, "locale", "fr-FR");
            Directory.CreateDirectory(locale);
            try
            {
                var response = await client.PostAsync("/user/updateuserlanguagepreference", SiteFixture.Form("languageSettings", "fr-FR"));
                // All Set-Cookie headers are joined so that both cookies can be checked in one
                // string; the language cookie holds the tag in lower case ("fr-FR" → "fr-fr").
                var cookies = string.Join(";", response.Headers.GetValues("Set-Cookie"));
                Assert.Contains("i18n.userlangtag=fr-fr", cookies);
                Assert.Contains("i18n.userpreferencetag=true", cookies);
                // The profile page now marks fr-FR as selected, so the choice is kept for the user
                // as well as in the cookies.
                Assert.Contains("<option selected=\"selected\" value=\"fr-FR\">", await client.GetStringAsync("/user/profile"));
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(locale), true);
            }
        }

        [Fact]
        public async Task ChangedPasswordSignsInAndReachesTheTenantCopies()
        {
            var user = site.AddUser("password-change@example.test", Password);
            // The user is both owner and member, so AddTenant also writes an IdP_TenantUser row
            // linking the user to this tenant.
            var clientId = site.AddTenant("http://password-change.example.test", "s3cret", user.UserId, user.UserId);
            // The static SchemaFile is pointed at the repository's schema.sql before the provider
            // for the tenant's own database file is created; the INSERT below needs an IdP_User
            // table there.
            SqliteDataProvider.SchemaFile = Path.Combine(Paths.Root, "src", "App_Data", "schema.sql");
            // The connection string is read back from the IdP_TenantInfo row that AddTenant wrote,
            // "Data Source=" followed by App_Data/tenant-<client id>.db.
            var tenantDb = new SqliteDataProvider((string)site.Query("SELECT ConnectionString FROM IdP_TenantInfo WHERE Id = @p0", clientId).Rows[0][0]);
            // Gives the tenant copy a row for the user, so that the password change has a row
            // there to stamp.
            Assert.True(tenantDb.ExecuteNonQuery(new SqlQuery("INSERT INTO IdP_User (Id, Email) VALUES (@p0, @p1)", user.UserId, user.Email)).Status);
            var client = await site.SignedIn(user.Email, Password);
            // A wrong old password is answered with status "password"; the right one then gives
            // "success".
            Assert.Equal("password", (string)(await Post(client, "/user/updatepassword", "oldPassword", "wrong", "newPassword", "New#Pass1"))["Data"]["status"]);
            Assert.Equal("success", (string)(await Post(client, "/user/updatepassword", "oldPassword", Password, "newPassword", "New#Pass1"))["Data"]["status"]);

            // The new password signs in with a redirect; the old one gets 200 OK, the login page
            // again.
            Assert.Equal(HttpStatusCode.Redirect, (await site.SignIn(site.Client(), user.Email, "New#Pass1")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await site.SignIn(site.Client(), user.Email, Password)).StatusCode);
            var changed = site.Query("SELECT PasswordChangedDate FROM IdP_User WHERE Id = @p0", user.UserId).Rows[0][0];
            Assert.IsType<DateTime>(changed);
            // PasswordChangedDate is set on the site's row, and the tenant copy holds the same
            // value.
            Assert.Equal(changed, tenantDb.ExecuteReaderQuery(new SqlQuery("SELECT PasswordChangedDate FROM IdP_User WHERE Id = @p0", user.UserId)).DataTable.Rows[0][0]);
            Assert.NotNull(site.Mail.WaitFor(user.Email, "password has been updated"));
        }

        [Fact]
        public async Task UpdatesTheDatabaseRefusesAreReportedAsFailed()
        {
            var user = site.AddUser("update-refused@example.test", Password);
            var client = await site.SignedIn(user.Email, Password);
            // The trigger aborts any UPDATE of Password or FirstName on this user's row only, so
            // both endpoints below fail in the database and must report "error". The finally block
            // drops it again, because the database is shared with every later test.
            Assert.True(site.Db.ExecuteNonQuery(new SqlQuery($"CREATE TRIGGER refuse_user_update BEFORE UPDATE OF Password, FirstName ON IdP_User WHEN NEW.Id = '{user.UserId}' BEGIN SELECT RAISE(ABORT, 'refused'); END")).Status);
            try
            {
                Assert.Equal("error", (string)(await Post(client, "/user/updatepassword", "oldPassword", Password, "newPassword", "New#Pass1"))["Data"]["status"]);
                Assert.Equal("error", (string)(await Post(client, "/user/updateuserprofile", "email", user.Email, "firstname", "anne", "lastname", "lee", "mobile", "555"))["Data"]["status"]);
            }
            finally
            {
                site.Db.ExecuteNonQuery(new SqlQuery("DROP TRIGGER refuse_user_update"));
            }
        }

        [Fact]
        public async Task UploadedPictureIsServedInEverySizeUntilRemoved()
        {
            var user = site.AddUser("picture-upload@example.test", Password);
            var client = await site.SignedIn(user.Email, Password);
            var upload = new MultipartFormDataContent { { new ByteArrayContent(Png), "file", "red.png" } };
            // The reply's FileName names the stored upload; it is what updateprofilepicture is
            // given below.
            var file = (string)JObject.Parse(await (await client.PostAsync("/fileupload/upload", upload)).Content.ReadAsStringAsync())["FileName"];

            // Another user who is not an admin changes nobody else's picture.
            var other = await site.SignedIn(site.AddUser("picture-other@example.test", Password).Email, Password);
            // A signed-in user who is not an admin posts the first user's id and gets an empty
            // picture, and that user's Picture column stays null.
            Assert.Equal("", (string)(await Post(other, "/user/updateprofilepicture", "UserId", user.UserId.ToString(), "FileName", file))["picture"]);
            Assert.Equal(DBNull.Value, site.Query("SELECT Picture FROM IdP_User WHERE Id = @p0", user.UserId).Rows[0][0]);
            // The owner's request returns the picture value that is also stored in the Picture
            // column.
            var picture = (string)(await Post(client, "/user/updateprofilepicture", "UserId", user.UserId.ToString(), "FileName", file))["picture"];
            Assert.Equal(picture, site.Query("SELECT Picture FROM IdP_User WHERE Id = @p0", user.UserId).Rows[0][0]);
            Assert.NotNull(site.Mail.WaitFor(user.Email, "profile picture has been updated"));
            // The avatar route serves the picture resized to each requested size, checked through
            // the PNG width.
            foreach (var size in new[] { 32, 64, 110, 150 })
            {
                Assert.Equal(size, Width(await Image(client, $"/user/avatar/{user.UserId}/{size}.png")));
            }

            // Without a size in the path, the avatar comes back 64 pixels wide.
            Assert.Equal(64, Width(await Image(client, "/user/avatar?id=" + user.UserId)));
            // transferimage sets a site image as the picture and returns a new value;
            // imagecollection then lists the transferred picture first, followed by the upload.
            var transferred = (string)(await Post(client, "/user/transferimage", "path", "/content/images/common/profilepictures/default.png", "email", user.Email))["picture"];
            Assert.Equal(new[] { transferred, picture }, (await Post(client, "/user/imagecollection", "userName", user.Email))["Data"].Select(t => (string)t));

            // The other user cannot delete the avatar, and the column keeps the transferred
            // picture. The owner's delete clears it to null, and the avatar falls back to the
            // exact bytes of default.png.
            Assert.False((bool)(await Post(other, "/user/deleteavatar", "id", user.UserId.ToString()))["success"]);
            Assert.Equal(transferred, site.Query("SELECT Picture FROM IdP_User WHERE Id = @p0", user.UserId).Rows[0][0]);
            Assert.True((bool)(await Post(client, "/user/deleteavatar", "id", user.UserId.ToString()))["success"]);
            Assert.Equal(DBNull.Value, site.Query("SELECT Picture FROM IdP_User WHERE Id = @p0", user.UserId).Rows[0][0]);
            Assert.Equal(DefaultAvatar(), await Image(client, $"/user/avatar/{user.UserId}/64.png"));
        }

        [Fact]
        public async Task AvatarIsTheDefaultWithoutAPictureOrAKnownUser()
        {
            var user = site.AddUser("picture-none@example.test", Password);
            // A user with no picture, a random id that matches no user, and no id at all each get
            // the bytes of default.png, even for an anonymous client.
            foreach (var url in new[] { $"/user/avatar/{user.UserId}/64.png", $"/user/avatar/{Guid.NewGuid()}/64.png", "/user/avatar" })
            {
                Assert.Equal(DefaultAvatar(), await Image(site.Client(), url));
            }
        }

        [Fact]
        public async Task NonImagesAndUnknownUsersGetNoPictures()
        {
            var client = await site.SignedIn(site.AddUser("picture-refused@example.test", Password).Email, Password);
            // A text body sent with a .png name is refused with 400 and an empty FileName, so the
            // extension alone does not make an image.
            var response = await client.PostAsync("/fileupload/upload", new MultipartFormDataContent { { new StringContent("not an image"), "file", "a.png" } });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["FileName"]);
            // An email that matches no user gives an empty image list.
            Assert.Empty((await Post(client, "/user/imagecollection", "userName", "nobody@example.test"))["Data"]);
        }

        [Fact]
        public async Task CloseRequestIsStoredMailedCancelledAndDataDownloaded()
        {
            var user = site.AddUser("close-account@example.test", Password);
            site.AddTenant("http://tenant.example.test", "s", user.UserId);
            var client = await site.SignedIn(user.Email, Password);
            // While no close request is pending, /reactivate-account sends a signed-in user back
            // to the profile.
            Assert.Equal("/user/profile", (await client.GetAsync("/reactivate-account")).Headers.Location.OriginalString);
            // The delete link stores IsCloseRequest, mails the user and redirects to
            // /reactivate-account, which now shows the account as closed.
            Assert.Equal("/reactivate-account", (await client.GetAsync("/accounts/delete-account")).Headers.Location.OriginalString);
            Assert.Equal(true, site.Query("SELECT IsCloseRequest FROM IdP_User WHERE Id = @p0", user.UserId).Rows[0][0]);
            Assert.NotNull(site.Mail.WaitFor(user.Email, "User account delete request"));
            Assert.Contains("Your account is closed", await client.GetStringAsync("/reactivate-account"));

            var cancel = new HttpRequestMessage(HttpMethod.Post, "/user/useraccountdeletecancelrequest");
            // The cancel post carries no form; the return URL is taken from the returnUrl query of
            // the Referer header and comes back only because tenant.example.test was registered
            // above.
            cancel.Headers.Referrer = new Uri(site.BaseUrl + "/reactivate-account?returnUrl=http://tenant.example.test/x");
            var json = JObject.Parse(await (await client.SendAsync(cancel)).Content.ReadAsStringAsync());
            Assert.Equal("http://tenant.example.test/x", (string)json["ReturnUrl"]);
            Assert.Equal(false, site.Query("SELECT IsCloseRequest FROM IdP_User WHERE Id = @p0", user.UserId).Rows[0][0]);
            Assert.NotNull(site.Mail.WaitFor(user.Email, "cancel delete request"));

            // The export is written straight into the user's folder under
            // Temporary_Files/userdata, and the download by file name must return it as
            // application/zip with identical bytes.
            var zip = UserDataFolder(user.UserId);
            Directory.CreateDirectory(zip);
            File.WriteAllBytes(Path.Combine(zip, "export.zip"), Png);
            var download = await client.GetAsync("/user/downloaduserdata?fileName=export.zip");
            Assert.Equal("application/zip", download.Content.Headers.ContentType.MediaType);
            Assert.Equal(Png, await download.Content.ReadAsByteArrayAsync());
        }

        [Fact]
        public async Task ContentFilesComeFromAppDataWithTheirType()
        {
            // Files are written under App_Data/content but requested without App_Data in the path.
            // Each file's text is its own name, so the body shows which file was served and the
            // content type follows the extension.
            var folder = Path.Combine(site.SiteDir, "App_Data", "content", "images", "content-types");
            Directory.CreateDirectory(folder);
            foreach (var (name, type) in new[] { ("a.png", "image/png"), ("a.svg", "image/svg+xml"), ("a.ico", "image/x-icon"), ("a.csv", "text/csv") })
            {
                File.WriteAllText(Path.Combine(folder, name), name);
                var response = await site.Client().GetAsync("/content/images/content-types/" + name);
                Assert.Equal(type, response.Content.Headers.ContentType.MediaType);
                Assert.Equal(name, await response.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task UserDataOutsideTheUsersFolderIsRefused()
        {
            var user = site.AddUser("userdata-outside@example.test", Password);
            Directory.CreateDirectory(UserDataFolder(user.UserId));
            // The file lies in the userdata folder itself, one level above the user's own folder.
            File.WriteAllText(Path.Combine(UserDataFolder(user.UserId), "..", "outside.zip"), "not-yours");
            // The file name climbs out of the user's folder; the site answers 500 and the body
            // must not contain the file's text.
            var response = await (await site.SignedIn(user.Email, Password)).GetAsync("/user/downloaduserdata?fileName=../outside.zip");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.DoesNotContain("not-yours", await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Each user's exports live in a folder named by the user id under
        /// App_Data/Temporary_Files/userdata.
        /// </summary>
        private string UserDataFolder(Guid userId) => Path.Combine(site.SiteDir, "App_Data", "Temporary_Files", "userdata", userId.ToString());

        private static async Task<JObject> Post(HttpClient client, string url, params string[] pairs)
        {
            // The form is built from name and value pairs by SiteFixture.Form; JObject.Parse
            // throws if the reply is not a JSON object, which fails the test.
            return JObject.Parse(await (await client.PostAsync(url, SiteFixture.Form(pairs))).Content.ReadAsStringAsync());
        }

        private static async Task<byte[]> Image(HttpClient client, string url)
        {
            var response = await client.GetAsync(url);
            // Fails the test unless the reply is declared image/png, before its bytes are
            // returned.
            Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
            return await response.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// A PNG starts with an 8-byte signature, the 4-byte IHDR length and type, then the 4-byte
        /// big-endian width at offsets 16 to 19. Bytes 18 and 19 give its low 16 bits, e.g. 0x00
        /// 0x96 → 150, which covers the sizes used here up to 150.
        /// </summary>
        private static int Width(byte[] png) => (png[18] << 8) | png[19];

        /// <summary>
        /// Reads default.png from the site's copy of content, the file the avatar route falls back
        /// to.
        /// </summary>
        private byte[] DefaultAvatar() => File.ReadAllBytes(Path.Combine(site.SiteDir, "content", "images", "common", "profilepictures", "default.png"));
    }
}
