// Stand-in for the Netease Cloud Music web API (music.163.com and its interface hosts): the same
// paths and JSON fields, answered from the catalogue.
namespace FenreRen.Stubs.Services;

public static class NeteaseApi
{
    public static void Map(WebApplication app)
    {
    }
}
