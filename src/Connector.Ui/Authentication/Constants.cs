/*
 * Sign-in settings: the application and tenant identifiers, a loopback redirect address, and the
 * one API scope that a user token is requested for.
 */
namespace Connector.Ui.Authentication;

public static class Constants
{
    public static readonly string ApplicationId = "YOUR_APPLICATION_ID";
    public static readonly string TenantId = "YOUR_TENANT_ID";

    public static readonly string RedirectUrl = "http://localhost";
    public static readonly List<string> Scopes = ["api://YOUR_API_APPLICATION_ID/access_as_user"];
}
