/*
 * prxopenssl.c - Diffie-Hellman helper library (libprxopenssl.so).
 *
 * A stand-in written for this project. It implements the four functions that
 * Phd/src/Phd/DiffieHellmanEvvorio.cs imports with
 * [DllImport("libprxopenssl")], on top of OpenSSL 3's DH API.
 *
 * Each DH exchange lives in a session kept in a table guarded by a mutex; the
 * caller only ever sees the session id (>= 0). Numbers cross the boundary as
 * unsigned big-endian byte strings.
 *
 * Size queries: when the output buffer is NULL or too small, the call stores
 * the needed size and returns PRXOPENSSL_ERR_BUFFER. The shared secret is
 * written without leading zero bytes (as DH_compute_key does), so it can be
 * shorter than the size reported by the query; the caller trims to the
 * returned size.
 *
 * Build: gcc -O2 -Wall -shared -fPIC -o libprxopenssl.so prxopenssl.c -lcrypto -lpthread
 */

/* The DH_* functions are deprecated in OpenSSL 3 but still supported. */
#define OPENSSL_SUPPRESS_DEPRECATED

#include <limits.h>
#include <pthread.h>
#include <stdlib.h>

#include <openssl/bn.h>
#include <openssl/dh.h>

#define PRXOPENSSL_SUCCESS          0
#define PRXOPENSSL_ERR_SYSTEM       1001
#define PRXOPENSSL_ERR_NO_SESSION   1002
#define PRXOPENSSL_ERR_BUFFER       1003
#define PRXOPENSSL_BAD_PARAMS       1004

#define EXPORT __attribute__((visibility("default")))

struct dh_session {
	int id;
	DH *dh;
};

static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;
static struct dh_session *table;	/* entries in use: table[0..count-1] */
static int table_count;
static int table_capacity;
static int next_id;

/* Call with table_lock held. Returns the index of the session or -1. */
static int find_session(int id)
{
	int i;

	if (id < 0)
		return -1;
	for (i = 0; i < table_count; i++)
		if (table[i].id == id)
			return i;
	return -1;
}

/* Call with table_lock held. Returns the new id, or -1 when out of memory. */
static int add_session(DH *dh)
{
	struct dh_session *grown;
	int capacity;
	int id;

	if (table_count == table_capacity) {
		capacity = table_capacity ? table_capacity * 2 : 16;
		grown = realloc(table, (size_t)capacity * sizeof(*table));
		if (grown == NULL)
			return -1;
		table = grown;
		table_capacity = capacity;
	}

	/* Ids grow so a stale id does not reach a newer session. */
	do {
		id = next_id;
		next_id = (next_id == INT_MAX) ? 0 : next_id + 1;
	} while (find_session(id) >= 0);

	table[table_count].id = id;
	table[table_count].dh = dh;
	table_count++;
	return id;
}

EXPORT int prxopensll_dh_create(int *dh_session_id,
				const unsigned char *p, int p_size,
				const unsigned char *g, int g_size,
				int l)
{
	BIGNUM *bn_p = NULL;
	BIGNUM *bn_g = NULL;
	DH *dh = NULL;
	int id;

	if (dh_session_id == NULL || p == NULL || p_size <= 0 ||
	    g == NULL || g_size <= 0 || l < 0)
		return PRXOPENSSL_BAD_PARAMS;

	bn_p = BN_bin2bn(p, p_size, NULL);
	bn_g = BN_bin2bn(g, g_size, NULL);
	dh = DH_new();
	if (bn_p == NULL || bn_g == NULL || dh == NULL)
		goto fail;

	/* A zero or one generator, or a trivial prime, can't make a key. */
	if (BN_is_zero(bn_g) || BN_is_one(bn_g) || BN_num_bits(bn_p) < 2) {
		BN_free(bn_p);
		BN_free(bn_g);
		DH_free(dh);
		return PRXOPENSSL_BAD_PARAMS;
	}

	if (DH_set0_pqg(dh, bn_p, NULL, bn_g) != 1)
		goto fail;
	bn_p = NULL;		/* owned by dh now */
	bn_g = NULL;

	if (l > 0 && DH_set_length(dh, l) != 1)
		goto fail;
	if (DH_generate_key(dh) != 1)
		goto fail;

	pthread_mutex_lock(&table_lock);
	id = add_session(dh);
	pthread_mutex_unlock(&table_lock);
	if (id < 0)
		goto fail;

	*dh_session_id = id;
	return PRXOPENSSL_SUCCESS;

fail:
	BN_free(bn_p);
	BN_free(bn_g);
	DH_free(dh);
	return PRXOPENSSL_ERR_SYSTEM;
}

EXPORT int prxopensll_dh_create_key_exchange(int dh_session_id,
					     unsigned char *public_key_buf,
					     int public_key_buf_size,
					     int *public_key_size)
{
	const BIGNUM *pub;
	int index;
	int needed;
	int result;

	if (public_key_size == NULL)
		return PRXOPENSSL_BAD_PARAMS;

	pthread_mutex_lock(&table_lock);
	index = find_session(dh_session_id);
	if (index < 0) {
		result = PRXOPENSSL_ERR_NO_SESSION;
		goto out;
	}

	pub = DH_get0_pub_key(table[index].dh);
	if (pub == NULL) {
		result = PRXOPENSSL_ERR_SYSTEM;
		goto out;
	}

	needed = BN_num_bytes(pub);
	if (public_key_buf == NULL || public_key_buf_size < needed) {
		*public_key_size = needed;
		result = PRXOPENSSL_ERR_BUFFER;
		goto out;
	}

	*public_key_size = BN_bn2bin(pub, public_key_buf);
	result = PRXOPENSSL_SUCCESS;
out:
	pthread_mutex_unlock(&table_lock);
	return result;
}

EXPORT int prxopensll_dh_decrypt_key_exchange(int dh_session_id,
					      const unsigned char *peer_public_key,
					      int peer_public_key_size,
					      unsigned char *pre_master_secret_buf,
					      int pre_master_secret_buf_size,
					      int *pre_master_secret_size)
{
	BIGNUM *peer = NULL;
	DH *dh;
	int check;
	int index;
	int needed;
	int written;
	int result;

	if (pre_master_secret_size == NULL)
		return PRXOPENSSL_BAD_PARAMS;

	pthread_mutex_lock(&table_lock);
	index = find_session(dh_session_id);
	if (index < 0) {
		result = PRXOPENSSL_ERR_NO_SESSION;
		goto out;
	}
	dh = table[index].dh;

	/* The secret is at most the size of p. */
	needed = DH_size(dh);
	if (pre_master_secret_buf == NULL || pre_master_secret_buf_size < needed) {
		*pre_master_secret_size = needed;
		result = PRXOPENSSL_ERR_BUFFER;
		goto out;
	}

	if (peer_public_key == NULL || peer_public_key_size <= 0) {
		result = PRXOPENSSL_BAD_PARAMS;
		goto out;
	}

	peer = BN_bin2bn(peer_public_key, peer_public_key_size, NULL);
	if (peer == NULL) {
		result = PRXOPENSSL_ERR_SYSTEM;
		goto out;
	}

	/* Refuse 0, 1, p-1 and values >= p. */
	if (DH_check_pub_key(dh, peer, &check) != 1) {
		result = PRXOPENSSL_ERR_SYSTEM;
		goto out;
	}
	if (check != 0) {
		result = PRXOPENSSL_BAD_PARAMS;
		goto out;
	}

	written = DH_compute_key(pre_master_secret_buf, peer, dh);
	if (written <= 0) {
		result = PRXOPENSSL_ERR_SYSTEM;
		goto out;
	}

	*pre_master_secret_size = written;
	result = PRXOPENSSL_SUCCESS;
out:
	pthread_mutex_unlock(&table_lock);
	BN_free(peer);
	return result;
}

EXPORT int prxopensll_dh_destroy(int dh_session_id)
{
	DH *dh;
	int index;

	pthread_mutex_lock(&table_lock);
	index = find_session(dh_session_id);
	if (index < 0) {
		pthread_mutex_unlock(&table_lock);
		return PRXOPENSSL_ERR_NO_SESSION;
	}
	dh = table[index].dh;
	table[index] = table[table_count - 1];
	table_count--;
	pthread_mutex_unlock(&table_lock);

	DH_free(dh);
	return PRXOPENSSL_SUCCESS;
}
