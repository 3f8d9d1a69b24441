/*
 * Checks that CatalogApi refuses bad input instead of sending it.
 */
using Lanlevex.Companion.Core;
using Lanlevex.Companion.Services;

namespace Lanlevex.Companion.Tests.Services;

public sealed class CatalogApiTests
{
    [Fact]
    public async Task NothingIsSentForNonCanonicalIdsOrWithoutAConnection()
    {
        var catalog = new CatalogApi();
        var connected = CompanionApi.NewIdentity();
        connected.Uid = "u1";

        // A leading zero, a letter, an empty id and a 13-digit id are all dropped, so the result
        // is empty. A search with an identity lacking a Uid throws.
        Assert.Empty(await catalog.CoversAsync(connected, ["0123", "12a", "", "1234567890123"], CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.SearchAsync(new DeviceIdentity(), "Space Trek", CancellationToken.None));
    }
}
