/*
 * Drives the test store's admin routes over HTTP and clears local launcher state. Admin posts a
 * JSON body, or an empty object when none is given, and returns the parsed reply. Reset restores
 * the seeded store, forgets the saved session, deletes the install root and removes the registry
 * key.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Eltavan.Studio.Tests;

/// <summary>Calls the stand-in store's admin routes, which only tests and tries use.</summary>
internal static class StandIn
{
    /// <summary>
    /// Account that Grant gives products to.
    /// </summary>
    internal const string Email = "helena@eltavan.test";
    internal const string Password = "cela-sete-112";

    internal static Dictionary<string, object> Admin(string path, object body = null)
    {
        // Always POST, including for routes that need no body.
        var request = (HttpWebRequest)WebRequest.Create("https://eltavanstudio.com/admin/" + path);
        request.Method = "POST";
        request.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body ?? new { }));
        using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
        using (var response = request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream()))
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd());
    }

    /// <summary>Back to the seeded accounts and catalogue, and a launcher signed out with no files.</summary>
    internal static void Reset()
    {
        Admin("reset");
        SavedSession.Forget();
        if (Directory.Exists(Installation.Root)) Directory.Delete(Installation.Root, true);
        // Passing false means a missing key raises no error, so Reset works on a clean machine.
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(GameManagement.RegistryPath, false);
    }

    internal static void Grant(string product) => Admin("grant", new { email = Email, product });
}
