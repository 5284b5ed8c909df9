/*
 * Holds two shared static domain strings that the license checks read.
 */
namespace InternetExplorerModule;

public class ConnectionDetails
{
    public static string domainConnect;

    public static string domainWithoutHttp;
}
