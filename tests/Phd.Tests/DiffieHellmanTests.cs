using Proxy.Mono.Transport.Security;

namespace Phd.Tests;

public class DiffieHellmanTests
{
    // RFC 3526 group 14 (2048-bit MODP), generator 2.
    static readonly byte[] P = Convert.FromHexString(
        "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
        "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
        "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F" +
        "83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
        "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA0510" +
        "15728E5A8AACAA68FFFFFFFFFFFFFFFF");
    static readonly byte[] G = { 2 };

    static IDiffieHellmanEvvorio Session()
    {
        IDiffieHellmanEvvorio session = new DiffieHellmanEvvorioFactory().Create();
        // Every session uses the same prime and generator, which both sides need in order to
        // agree.
        Assert.True(session.Init(P, G, 0));
        return session;
    }

    [Fact]
    public void TwoSessionsAgreeOnTheSecretAndAThirdDoesNot()
    {
        using var alice = Session();
        using var bob = Session();
        using var eve = Session();

        byte[] aliceSecret = alice.DecryptKeyExchange(bob.CreateKeyExchange());
        byte[] bobSecret = bob.DecryptKeyExchange(alice.CreateKeyExchange());
        // Eve applies her own key to Bob's exchange, so her secret must differ from theirs.
        byte[] eveSecret = eve.DecryptKeyExchange(bob.CreateKeyExchange());

        Assert.Equal(aliceSecret, bobSecret);
        Assert.NotEqual(aliceSecret, eveSecret);
    }

    [Fact]
    public void UninitialisedOrDisposedSessionsThrow()
    {
        var fresh = new DiffieHellmanEvvorioFactory().Create();
        Assert.Throws<Exception>(() => fresh.CreateKeyExchange());

        var session = Session();
        byte[] key = session.CreateKeyExchange();
        session.Dispose();
        // A second Dispose must not throw; use after disposal must.
        session.Dispose();
        Assert.Throws<Exception>(() => session.DecryptKeyExchange(key));
        // An empty prime is refused with false, not with an exception.
        Assert.False(fresh.Init(Array.Empty<byte>(), G, 0));
    }
}
