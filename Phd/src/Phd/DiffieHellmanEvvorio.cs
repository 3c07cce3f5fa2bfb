using System;
using System.Linq;
using Proxy.Mono.Transport.Security;
using System.Runtime.InteropServices;

//
// Wrappers for native calls to OpenSSL.
//
namespace Phd
{
    /// <summary>
    /// Each call returns a new instance, so every exchange gets its own native session.
    /// </summary>
    public class DiffieHellmanEvvorioFactory : IDiffieHellmanEvvorioFactory
    {
        public IDiffieHellmanEvvorio Create() { return new DiffieHellmanEvvorio(); }
    }

    // This class is an interface to OpenSSL implementation of Diffie Hellman.
    public class DiffieHellmanEvvorio : IDisposable, IDiffieHellmanEvvorio
    {
        /// <summary>
        /// Sentinel for no native session. Every key operation and Dispose compare against it.
        /// </summary>
        public const int WRONG_DH_SESSION = -1;

        public enum prxopenssl_errors
        {
            PRXOPENSSL_SUCCESS = 0,
            PRXOPENSSL_ERR_SYSTEM = 1001,
            PRXOPENSSL_ERR_NO_SESSION = 1002,
            PRXOPENSSL_ERR_BUFFER = 1003,
            PRXOPENSSL_BAD_PARAMS = 1004,
        }

        [DllImport("libprxopenssl")]
        public static extern int prxopensll_dh_create(ref int dh_session_id,
                                                      byte[] p,
                                                      int p_size,
                                                      byte[] g,
                                                      int g_size,
                                                      int l);

        [DllImport("libprxopenssl")]
        public static extern int prxopensll_dh_create_key_exchange(int dh_session_id,
                                                                   byte[] public_key_buf,
                                                                   int public_key_buf_size,
                                                                   ref int public_key_size);

        [DllImport("libprxopenssl")]
        public static extern int prxopensll_dh_decrypt_key_exchange(int dh_session_id,
                                                                   byte[] peer_public_key,
                                                                   int peer_public_key_size,
                                                                   byte[] pre_master_secret_buf,
                                                                   int pre_master_secret_buf_size,
                                                                   ref int pre_master_secret_size);

        [DllImport("libprxopenssl")]
        public static extern int prxopensll_dh_destroy(int dh_session_id);


        int DhSessionId = DiffieHellmanEvvorio.WRONG_DH_SESSION;

        public DiffieHellmanEvvorio()
        {
            
        }

        /// <summary>
        /// p and g must be non-null. Returns false if the native call fails or leaves the id at the
        /// sentinel.
        /// </summary>
        public bool Init(byte[] p, byte[] g, int l)
        {
            if (prxopensll_dh_create(ref DhSessionId, p, p.Length, g, g.Length, l) != (int)prxopenssl_errors.PRXOPENSSL_SUCCESS ||
                DhSessionId == WRONG_DH_SESSION)
                return false;

            return true;
        }

        /// <summary>
        /// Two-call protocol: a null buffer queries the size, which must come back as
        /// PRXOPENSSL_ERR_BUFFER with a positive length. The second call fills the buffer. The
        /// result is trimmed to the length actually written.
        /// </summary>
        public byte[] CreateKeyExchange()
        {
            if (DhSessionId == WRONG_DH_SESSION)
                throw new System.Exception("Session is not initialized.");

            int publicKeySize = 0;
            int result = prxopensll_dh_create_key_exchange(DhSessionId, null, 0, ref publicKeySize);
            if (result != (int)prxopenssl_errors.PRXOPENSSL_ERR_BUFFER || publicKeySize <= 0)
                throw new System.Exception("Cannot get the public key size.");

            var pk = new byte[publicKeySize];

            result = prxopensll_dh_create_key_exchange(DhSessionId, pk, publicKeySize, ref publicKeySize);
            if (result != (int)prxopenssl_errors.PRXOPENSSL_SUCCESS || publicKeySize <= 0)
                throw new System.Exception("Cannot get the public key.");

            return pk.Take(publicKeySize).ToArray();
        }

        /// <summary>
        /// Uses the same two-step size query as CreateKeyExchange. The first call passes no peer
        /// key, so the secret size depends on the session alone. keyEx must be non-null.
        /// </summary>
        public byte[] DecryptKeyExchange(byte[] keyEx)
        {
            if (DhSessionId == WRONG_DH_SESSION)
                throw new System.Exception("Session is not initialized.");

            int premasterSize = 0;
            int result = prxopensll_dh_decrypt_key_exchange(DhSessionId, null, 0, null, 0, ref premasterSize);
            if (result != (int)prxopenssl_errors.PRXOPENSSL_ERR_BUFFER || premasterSize <= 0)
                throw new System.Exception("Cannot get the premaster secret size.");

            var premasterSecret = new byte[premasterSize];
            result = prxopensll_dh_decrypt_key_exchange(DhSessionId, keyEx, keyEx.Length, premasterSecret, premasterSize, ref premasterSize);
            if (result != (int)prxopenssl_errors.PRXOPENSSL_SUCCESS || premasterSize <= 0)
                throw new System.Exception("Cannot get the premaster secret.");

            return premasterSecret.Take(premasterSize).ToArray();
        }

        /// <summary>
        /// Destroys the native session once and resets the id, so repeated Dispose calls do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (DhSessionId != WRONG_DH_SESSION)
            {
                prxopensll_dh_destroy(DhSessionId);
                DhSessionId = WRONG_DH_SESSION;
            }
        }
    }
}
