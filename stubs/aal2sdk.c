/*
 * A stand-in for the vendor's native aal2sdk library, which can't be had here.
 * It has its own simple token model, not the vendor's algorithms or file format:
 * a blob (DpData) is one application of one token, a fixed record written in hex;
 * responses are six digits from a keyed FNV-1a hash of the token's secret, the
 * challenge and the 32-second time step. It exports only the functions that
 * src/ calls, with the C types of its [DllImport] lines.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define BLOB_LEN 248
#define STEP 32
#define FNV0 2166136261u
#define SLOTS 8
#define APPLS 8
#define TEXT(s) ((s) ? (s) : "")

enum
{
	OK = 0, E_VERIFY = 1, E_SYNC = 2, E_END = 100,
	E_ARG = -1, E_BLOB = -2, E_PROP = -3, E_VALUE = -4, E_FORMAT = -5,
	E_COUNT = -6, E_LENGTH = -7, E_TOKEN = -8,
	E_FILE = -201, E_KEY = -202, E_HANDLE = -203, E_APPL = -204,
	E_SMALL = -205, E_SLOTS = -206
};

static const struct { int code; const char *text; } messages[] =
{
	{ OK, "Success" },
	{ E_VERIFY, "Response refused" },
	{ E_SYNC, "No time step matches both responses within the sync window" },
	{ E_END, "No more tokens in the DPX file" },
	{ E_ARG, "Missing or invalid argument" },
	{ E_BLOB, "Invalid token blob" },
	{ E_PROP, "Unknown or read-only token property" },
	{ E_VALUE, "Invalid value" },
	{ E_FORMAT, "Unsupported activation format" },
	{ E_COUNT, "Wrong number of answers" },
	{ E_LENGTH, "Wrong encrypted QA blob length" },
	{ E_TOKEN, "Blobs of different tokens" },
	{ E_FILE, "Cannot open DPX file" },
	{ E_KEY, "Wrong DPX transport key" },
	{ E_HANDLE, "Invalid or closed DPX handle" },
	{ E_APPL, "Unknown application" },
	{ E_SMALL, "Output buffer too small" },
	{ E_SLOTS, "Too many open DPX files" },
	{ 141, "Field count out of range (0 to 8)" },
	{ -102, "Signed data field longer than 16 characters" },
};

typedef struct
{
	int ParmCount, ITimeWindow, STimeWindow, DiagLevel, GMTAdjust, CheckChallenge,
		IThreshold, SThreshold, ChkInactDays, DeriveVector, SyncWindow;
} KernelParms;

typedef struct
{
	int UdsContextHandle, DpxInitKeyHandle;
} DpxHandle;

/* One application of one token; the blob is raw[] written in hex. Texts are NUL-padded. */
typedef union
{
	struct
	{
		char serial[10], appl[12], model[5], mode[2], pin[8];
		unsigned char secret[16];
		int32_t use, errors, shift;
		uint32_t last;
		int16_t props[14];
	} t;
	unsigned char raw[BLOB_LEN / 2];
} Token;

/* the settable properties, in the order of Token.props, and their values at import */
static const int settable[14] = { 6, 7, 8, 9, 10, 11, 12, 13, 15, 19, 21, 32, 64, 128 };
static const int16_t defaults[14] = { 1, 1, 0, 0, 4, 4, 0, 0, 0, 6, 1, 0, 0, 0 };

static struct Dpx
{
	FILE *file;
	char vector[113];
	int appls;
	char name[APPLS][13], mode[APPLS][3];
} dpx[SLOTS + 1];

static uint32_t fnv(uint32_t h, const void *p, size_t n)
{
	const unsigned char *s = p;
	while (n--)
		h = (h ^ *s++) * 16777619u;
	return h;
}

static uint32_t fnvs(uint32_t h, const char *s)
{
	return fnv(h, TEXT(s), strlen(TEXT(s)));
}

/* n bytes of keyed hash over three texts */
static void digest(unsigned char *out, int n, const char *a, const char *b, const char *c)
{
	uint32_t h = fnvs(fnvs(fnvs(FNV0, a), b), c);
	for (int i = 0; i < n; i++)
		out[i] = (unsigned char)(fnv(h, &i, sizeof i) >> 8);
}

static int hexval(char c)
{
	const char *p = strchr("0123456789ABCDEF", c);
	return c && p ? (int)(p - "0123456789ABCDEF") : -1;
}

static void hex(const unsigned char *b, int n, char *out)
{
	for (int i = 0; i < n; i++)
		sprintf(out + 2 * i, "%02X", b[i]);
}

static int rnd(int n)
{
	static int seeded;
	if (!seeded)
	{
		srand((unsigned)time(NULL) ^ (unsigned)getpid());
		seeded = 1;
	}
	return rand() % n;
}

static int load(const char *dp, Token *t)
{
	if (!dp)
		return E_BLOB;
	for (int i = 0; i < BLOB_LEN / 2; i++)
	{
		int hi = hexval(dp[2 * i]), lo = hi < 0 ? -1 : hexval(dp[2 * i + 1]);
		if (lo < 0)
			return E_BLOB;
		t->raw[i] = (unsigned char)(hi * 16 + lo);
	}
	return OK;
}

/* writes the 248 characters of the blob, and no NUL */
static void store(const Token *t, char *dp)
{
	char buf[BLOB_LEN + 1];
	hex(t->raw, BLOB_LEN / 2, buf);
	memcpy(dp, buf, BLOB_LEN);
}

static void message(int code, char *msg)
{
	for (size_t i = 0; i < sizeof messages / sizeof *messages; i++)
		if (messages[i].code == code)
		{
			strcpy(msg, messages[i].text);
			return;
		}
	sprintf(msg, "Unknown return code %d", code);
}

void AAL2GetErrorMsg(int code, char *msg)
{
	message(code, msg);
}

void AAL2DPXGetErrorMsg(int code, char *msg)
{
	message(code, msg);
}

/* DPX import */

static struct Dpx *slot(const DpxHandle *h)
{
	int s = h->UdsContextHandle;
	return s >= 1 && s <= SLOTS && dpx[s].file ? &dpx[s] : NULL;
}

int AAL2DPXInitEx(DpxHandle *h, const char *file, const char *key, const char *oper, const char *admin,
	int *appls, char *names, int *count)
{
	char line[256], word[64];
	int s = 1, keyok = 0;
	struct Dpx *d;
	FILE *f;

	while (s <= SLOTS && dpx[s].file)
		s++;
	if (s > SLOTS)
		return E_SLOTS;
	if (!file || !(f = fopen(file, "r")))
		return E_FILE;
	d = &dpx[s];
	memset(d, 0, sizeof *d);
	*count = 0;
	while (fgets(line, sizeof line, f))
	{
		line[strcspn(line, "\r\n")] = 0;
		if (sscanf(line, "DPX %63s", word) == 1)
			keyok = key && !strcmp(word, key);
		else if (!strncmp(line, "VECTOR ", 7))
			snprintf(d->vector, sizeof d->vector, "%.112s", line + 7);
		else if (d->appls < APPLS && sscanf(line, "APPL %12s %2s", d->name[d->appls], d->mode[d->appls]) == 2)
			d->appls++;
		else if (!strncmp(line, "TOKEN ", 6))
			(*count)++;
	}
	if (!keyok)
	{
		fclose(f);
		return E_KEY;
	}
	rewind(f);
	d->file = f;
	*appls = d->appls;
	names[0] = 0;
	for (int a = 0; a < d->appls; a++)
		sprintf(names + 12 * a, "%-12s", d->name[a]);
	h->UdsContextHandle = s;
	return OK;
}

int AAL2DPXInit(DpxHandle *h, const char *file, const char *key, int *appls, char *names, int *count)
{
	return AAL2DPXInitEx(h, file, key, NULL, NULL, appls, names, count);
}

int AAL2DPXGetStaticVector(DpxHandle *h, KernelParms *kp, char *vector, int *len)
{
	struct Dpx *d = slot(h);
	if (!d)
		return E_HANDLE;
	if (*len <= (int)strlen(d->vector))
		return E_SMALL;
	strcpy(vector, d->vector);
	*len = (int)strlen(d->vector);
	return OK;
}

/* reads the next TOKEN line of the file */
static int next_token(struct Dpx *d, char *serial, char *model, char *secret)
{
	char line[256];
	while (fgets(line, sizeof line, d->file))
		if (sscanf(line, "TOKEN %10s %5s %32s", serial, model, secret) == 3)
			return OK;
	return E_END;
}

/* the serial number out (10 digits and the name padded to 12) and the blob of application a */
static void put_token(struct Dpx *d, int a, const char *serial, const char *model, const char *secret,
	char *sn, char *dp)
{
	Token t;
	memset(&t, 0, sizeof t);
	memcpy(t.t.serial, serial, 10);
	memcpy(t.t.appl, d->name[a], strlen(d->name[a]));
	memcpy(t.t.model, model, strlen(model));
	memcpy(t.t.mode, d->mode[a], 2);
	digest(t.t.secret, sizeof t.t.secret, secret, d->name[a], "");
	memcpy(t.t.props, defaults, sizeof defaults);
	sprintf(sn, "%.10s%-12s", serial, d->name[a]);
	store(&t, dp);
}

static int find_appl(const struct Dpx *d, const char *name)
{
	size_t n = strlen(TEXT(name));
	while (n && name[n - 1] == ' ')
		n--;
	for (int a = 0; a < d->appls; a++)
		if (n && strlen(d->name[a]) == n && !strncmp(d->name[a], name, n))
			return a;
	return -1;
}

int AAL2DPXGetToken(DpxHandle *h, KernelParms *kp, const char *appl, char *sn, char *type, char *mode, char *dp)
{
	char serial[11], model[6], secret[33];
	struct Dpx *d = slot(h);
	int a, rc;

	if (!d)
		return E_HANDLE;
	if ((a = find_appl(d, appl)) < 0)
		return E_APPL;
	if ((rc = next_token(d, serial, model, secret)))
		return rc;
	put_token(d, a, serial, model, secret, sn, dp);
	dp[BLOB_LEN] = 0;
	strcpy(type, model);
	strcpy(mode, d->mode[a]);
	return OK;
}

/* one row for each application: serial (23), mode (2, no NUL), blob (248, no NUL) */
int AAL2DPXGetTokenBlobs(DpxHandle *h, KernelParms *kp, int *rows, char *sn, char *type, char *mode, char *dp)
{
	char serial[11], model[6], secret[33];
	struct Dpx *d = slot(h);
	int rc;

	if (!d)
		return E_HANDLE;
	if (*rows < d->appls)
		return E_SMALL;
	if ((rc = next_token(d, serial, model, secret)))
		return rc;
	for (int a = 0; a < d->appls; a++)
	{
		put_token(d, a, serial, model, secret, sn + 23 * a, dp + BLOB_LEN * a);
		memcpy(mode + 2 * a, d->mode[a], 2);
	}
	strcpy(type, model);
	*rows = d->appls;
	return OK;
}

int AAL2DPXClose(DpxHandle *h)
{
	struct Dpx *d = slot(h);
	if (!d)
		return E_HANDLE;
	fclose(d->file);
	d->file = NULL;
	return OK;
}

/* Responses and verification */

static char *code(const Token *t, const char *text, long long step, char *out)
{
	uint32_t h = fnvs(fnv(FNV0, t->t.secret, sizeof t->t.secret), text);
	sprintf(out, "%06u", (unsigned)(fnv(h, &step, sizeof step) % 1000000));
	return out;
}

static long long now_or(long long tv)
{
	return tv ? tv : (long long)time(NULL);
}

static long long step_of(const Token *t, const KernelParms *kp, long long now)
{
	return (now + kp->GMTAdjust + t->t.shift) / STEP;
}

/* the i-th step out from e: e, e+1, e-1, e+2, ... */
static long long around(long long e, int i)
{
	return e + (i % 2 ? (i + 1) / 2 : -(i / 2));
}

/* the token's response to a challenge now */
static char *response(const Token *t, const KernelParms *kp, const char *challenge, long long tv, char *out)
{
	return code(t, TEXT(challenge), step_of(t, kp, now_or(tv)), out);
}

static void host_code(const Token *t, const char *response, char *host, int *hostlen)
{
	char text[80];
	snprintf(text, sizeof text, "H%s", response);
	code(t, text, 0, host);
	if (hostlen)
		*hostlen = (int)strlen(host);
}

/* the counters of every verification, and the host code of a good one */
static int settle(Token *t, int ok, long long now, const char *response, char *host, int *hostlen)
{
	if (hostlen)
		*hostlen = 0;
	if (!ok)
	{
		t->t.errors++;
		return E_VERIFY;
	}
	t->t.use++;
	t->t.errors = 0;
	t->t.last = (uint32_t)now;
	if (host)
		host_code(t, response, host, hostlen);
	return OK;
}

/* accepts the response to text at any step within ITimeWindow, and moves the time shift to it */
static int verify(Token *t, const KernelParms *kp, const char *text, const char *response, long long tv,
	char *host, int *hostlen)
{
	long long now = now_or(tv), e = step_of(t, kp, now);
	char buf[8];
	for (int i = 0; i <= 2 * kp->ITimeWindow; i++)
		if (!strcmp(code(t, text, around(e, i), buf), response))
		{
			t->t.shift += (int32_t)((around(e, i) - e) * STEP);
			return settle(t, 1, now, response, host, hostlen);
		}
	return settle(t, 0, now, response, host, hostlen);
}

/* the signed fields (20 bytes each, NUL-ended) joined */
static int join(const char *fields, int count, char *text)
{
	if (count < 0 || count > 8 || (count && !fields))
		return E_ARG;
	text[0] = 0;
	for (int i = 0; i < count; i++)
		strncat(text, fields + 20 * i, 16);
	return OK;
}

int AAL2GenerateChallenge(char *dp, KernelParms *kp, char *challenge, int *len)
{
	Token t;
	int rc = load(dp, &t);
	if (rc)
		return rc;
	for (*len = 0; *len < 8; (*len)++)
		challenge[*len] = (char)('0' + rnd(10));
	challenge[*len] = 0;
	return OK;
}

int AAL2GenPassword(char *dp, KernelParms *kp, char *password, const char *challenge)
{
	Token t;
	int rc = load(dp, &t);
	if (!rc)
		response(&t, kp, challenge, 0, password);
	return rc;
}

int AAL2VerifyPasswordEx(char *dp, KernelParms *kp, const char *password, const char *challenge,
	char *host, int *hostlen)
{
	size_t pin;
	Token t;
	int rc = load(dp, &t);
	if (rc)
		return rc;
	if (!password)
		return E_ARG;
	pin = strnlen(t.t.pin, sizeof t.t.pin);
	if (strncmp(password, t.t.pin, pin))
		rc = settle(&t, 0, now_or(0), password, host, hostlen);
	else
		rc = verify(&t, kp, TEXT(challenge), password + pin, 0, host, hostlen);
	store(&t, dp);
	return rc;
}

int AAL2VerifyAll(char *dp, KernelParms *kp, const char *signature, const char *fields, int count, int tv,
	const char *event, char *host, int *hostlen)
{
	char text[8 * 16 + 1];
	Token t;
	int rc = load(dp, &t);
	if (!rc && !signature)
		rc = E_ARG;
	if (rc || (rc = join(fields, count, text)))
		return rc;
	rc = verify(&t, kp, text, signature, tv, host, hostlen);
	store(&t, dp);
	return rc;
}

int AAL2VerifySignature(char *dp, KernelParms *kp, const char *signature, const char *fields, int count, int date)
{
	return AAL2VerifyAll(dp, kp, signature, fields, count, date, NULL, NULL, NULL);
}

/* MIDentity card */

static char cell(const Token *t, int card, int row, int column)
{
	char text[40], buf[8];
	snprintf(text, sizeof text, "%d:%d:%d", card, row, column);
	return (char)('0' + atoi(code(t, text, 0, buf)) % 10);
}

int AAL2MXGenerateChallenge(char *dp, KernelParms *kp, int card, int rows, int columns, int level, char *challenge)
{
	Token t;
	int rc = load(dp, &t);
	if (rc)
		return rc;
	if (rows < 1 || rows > 26 || columns < 1 || columns > 26 || level < 1 || level > 9 || level > rows * columns)
		return E_ARG;
	challenge[0] = 0;
	for (int n = 0; n < level; )
	{
		char pick[3] = { (char)('A' + rnd(rows)), (char)('A' + rnd(columns)), 0 };
		int taken = 0;
		for (int i = 0; i < n; i++)
			taken |= !strncmp(challenge + 2 * i, pick, 2);
		if (!taken)
			strcpy(challenge + 2 * n++, pick);
	}
	return OK;
}

int AAL2MXGenAuthChar(char *dp, KernelParms *kp, int card, int row, int column, char *password, char *host)
{
	Token t;
	int rc = load(dp, &t);
	if (rc)
		return rc;
	if (row < 0 || row > 25 || column < 0 || column > 25)
		return E_ARG;
	password[0] = cell(&t, card, row, column);
	password[1] = 0;
	host_code(&t, password, host, NULL);
	return OK;
}

int AAL2MXVerifyPassword(int session, char *dp, KernelParms *kp, int card, const char *challenge,
	const char *password, char *host)
{
	char digits[10];
	size_t n = strlen(TEXT(challenge));
	Token t;
	int rc = load(dp, &t);
	if (rc)
		return rc;
	if (!n || n % 2 || n > 18 || !password)
		return E_ARG;
	for (size_t i = 0; i < n / 2; i++)
		digits[i] = cell(&t, card, challenge[2 * i] - 'A', challenge[2 * i + 1] - 'A');
	digits[n / 2] = 0;
	rc = settle(&t, !strcmp(digits, password), now_or(0), password, host, NULL);
	store(&t, dp);
	return rc;
}

/* Token information and properties */

static int prop_index(int property)
{
	for (int i = 0; i < 14; i++)
		if (settable[i] == property)
			return i;
	return -1;
}

static int prop_text(const Token *t, int property, char *value)
{
	time_t last = t->t.last;
	int i = prop_index(property);
	switch (property)
	{
	case 1: sprintf(value, "%.5s", t->t.model); break;
	case 2: sprintf(value, "%d", t->t.use); break;
	case 3: strftime(value, 40, "%Y-%m-%d %H:%M:%S", gmtime(&last)); break;
	case 4: sprintf(value, "%d", t->t.shift); break;
	case 5: strcpy(value, "YES"); break;
	case 14: strcpy(value, t->t.use ? "ACTIVE" : "NEVER USED"); break;
	case 16: sprintf(value, "%.2s", t->t.mode); break;
	case 17: sprintf(value, "%d", t->t.errors); break;
	case 18: case 20: strcpy(value, "0"); break;
	case 22: strcpy(value, "NO"); break;
	default:
		if (i < 0)
			return E_PROP;
		sprintf(value, "%d", t->t.props[i]);
	}
	return OK;
}

int AAL2GetTokenProperty(char *dp, KernelParms *kp, int property, char *value)
{
	Token t;
	int rc = load(dp, &t);
	return rc ? rc : prop_text(&t, property, value);
}

/* Unlock, reset, static passwords and synchronisation */

/* a text of 1 to max digits */
static int digits(const char *s, size_t max)
{
	size_t n = strlen(TEXT(s));
	return n && n <= max && strspn(s, "0123456789") == n;
}

int AAL2Unlock(char *dp, KernelParms *kp, const char *random, char *unlock)
{
	char text[80];
	Token t;
	int rc = load(dp, &t);
	if (rc)
		return rc;
	if (!digits(random, 64))
		return E_ARG;
	snprintf(text, sizeof text, "U%s", random);
	code(&t, text, 0, unlock);
	return OK;
}

int AAL2ResetTokenInfo(char *dp, KernelParms *kp)
{
	Token t;
	int rc = load(dp, &t);
	if (rc)
		return rc;
	t.t.errors = 0;
	t.t.shift = 0;
	store(&t, dp);
	return OK;
}

static int set_pin(char *dp, Token *t, const char *pin)
{
	memset(t->t.pin, 0, sizeof t->t.pin);
	memcpy(t->t.pin, pin, strlen(pin));
	store(t, dp);
	return OK;
}

int AAL2ChangeStaticPassword(char *dp, KernelParms *kp, const char *pin1, const char *pin2)
{
	Token t;
	int rc = load(dp, &t);
	if (rc)
		return rc;
	if (!digits(pin1, sizeof t.t.pin) || !pin2 || strcmp(pin1, pin2))
		return E_VALUE;
	return set_pin(dp, &t, pin1);
}

/* the new static password is the CESPR's digits less those of the response to the challenge */
int AAL2ChangeEncryptedStaticPassword(char *dp, KernelParms *kp, const char *challenge, const char *cespr)
{
	char resp[8], pin[9];
	Token t;
	int rc = load(dp, &t);
	if (rc)
		return rc;
	if (!digits(cespr, sizeof t.t.pin))
		return E_VALUE;
	response(&t, kp, challenge, 0, resp);
	for (size_t i = 0; i <= strlen(cespr); i++)
		pin[i] = cespr[i] ? (char)('0' + (cespr[i] - resp[i % 6] + 10) % 10) : 0;
	return set_pin(dp, &t, pin);
}

int AAL2ResetStaticPassword(char *dp, KernelParms *kp)
{
	Token t;
	int rc = load(dp, &t);
	return rc ? rc : set_pin(dp, &t, "");
}

int AAL2SyncTokenAndHost(char *dp, KernelParms *kp, const char *r1, const char *c1, const char *r2, const char *c2)
{
	char buf[8];
	Token t;
	long long e, s;
	int rc = load(dp, &t);
	if (rc)
		return rc;
	if (!r1 || !r2)
		return E_ARG;
	e = step_of(&t, kp, now_or(0));
	for (int i = 0; i <= 2 * (kp->SyncWindow * 3600 / STEP); i++)
	{
		s = around(e, i);
		if (strcmp(code(&t, TEXT(c1), s, buf), r1))
			continue;
		if (strcmp(code(&t, TEXT(c2), s, buf), r2) && strcmp(code(&t, TEXT(c2), ++s, buf), r2))
			continue;
		t.t.shift += (int32_t)((s - e) * STEP);
		store(&t, dp);
		return OK;
	}
	return E_SYNC;
}

/* count blobs of one token end to end: each takes the time shift and last use of the one used last */
int AAL2SyncTokenBlobEx(char *dp, int count, KernelParms *kp)
{
	Token t, latest;
	int rc;
	if (!dp || count < 1)
		return E_ARG;
	for (int i = 0; i < count; i++)
	{
		if ((rc = load(dp + BLOB_LEN * i, &t)))
			return rc;
		if (i && memcmp(t.t.serial, latest.t.serial, sizeof t.t.serial))
			return E_TOKEN;
		if (!i || t.t.last > latest.t.last)
			latest = t;
	}
	for (int i = 0; i < count; i++)
	{
		load(dp + BLOB_LEN * i, &t);
		t.t.shift = latest.t.shift;
		t.t.last = latest.t.last;
		store(&t, dp + BLOB_LEN * i);
	}
	return OK;
}

/* a text field of the 82-byte token info, NUL-ended within its width */
static void info_field(char *info, int offset, int width, const char *text)
{
	snprintf(info + offset, width, "%.*s", width - 1, text);
}

int AAL2GetTokenInfo(char *dp, KernelParms *kp, char *info)
{
	static const int props[6][3] = { { 1, 0, 6 }, { 2, 6, 7 }, { 3, 13, 25 }, { 4, 38, 7 }, { 17, 45, 4 }, { 16, 49, 9 } };
	char value[40];
	Token t;
	int rc = load(dp, &t);
	if (rc)
		return rc;
	memset(info, 0, 82);
	for (int i = 0; i < 6; i++)
	{
		prop_text(&t, props[i][0], value);
		info_field(info, props[i][1], props[i][2], value);
	}
	info_field(info, 58, 4, "NO");
	info_field(info, 62, 2, "8");
	info_field(info, 64, 3, "6");
	info_field(info, 67, 4, "DEC");
	info_field(info, 71, 4, "NO");
	sprintf(value, "%d", STEP);
	info_field(info, 75, 7, value);
	return OK;
}

int AAL2SetTokenProperty(char *dp, KernelParms *kp, int property, int value)
{
	Token t;
	int i = prop_index(property), rc = load(dp, &t);
	if (rc)
		return rc;
	if (i < 0)
		return E_PROP;
	if (property == 21 ? value != 1 && value != 2 : value < 0 || value > INT16_MAX)
		return E_VALUE;
	t.t.props[i] = (int16_t)value;
	store(&t, dp);
	return OK;
}

/* Activation codes and Q&A activation */

int AAL2GenActivationCodeEx(char *dp, KernelParms *kp, const char *vector, const char *shared, const char *alea,
	int format, char *suffix, char *activation)
{
	unsigned char mask[16];
	Token t;
	int rc = load(dp, &t);
	if (rc)
		return rc;
	if (!vector || !shared || !alea)
		return E_ARG;
	if (format != 0 && format != 1)
		return E_FORMAT;
	digest(mask, sizeof mask, shared, alea, vector);
	for (int i = 0; i < 16; i++)
	{
		mask[i] ^= t.t.secret[i];
		if (!format)
			sprintf(activation + 3 * i, "%03d", mask[i]);
	}
	if (format)
		hex(mask, sizeof mask, activation);
	sprintf(suffix, "%.7s", t.t.serial + 3);
	return OK;
}

/* 8 hex digits for each of the n answers separated by ';' */
int AAL2QAGenQABlob(int n, const char *answers, const char *user, char *blob, int *size)
{
	const char *a = answers;
	int count = 1;
	if (!answers || !user)
		return E_ARG;
	for (const char *p = answers; *p; p++)
		count += *p == ';';
	if (n < 1 || n > 9 || n != count)
		return E_COUNT;
	for (int i = 0; i < n; i++)
	{
		size_t len = strcspn(a, ";");
		sprintf(blob + 8 * i, "%08X", fnv(fnvs(FNV0, user), a, len));
		a += len + 1;
	}
	*size = 8 * n;
	return OK;
}

int AAL2QAGenQAHashData(const char *blob, int level, char *index, char *hash)
{
	char parts[73] = "";
	unsigned char b[8];
	int n = (int)strlen(TEXT(blob)) / 8;
	if (!n || n > 9 || strlen(blob) % 8 || level < 1 || level > n)
		return E_ARG;
	index[0] = 0;
	for (int k = 0; k < level; )
	{
		char pick = (char)('1' + rnd(n));
		if (!strchr(index, pick))
		{
			index[k++] = pick;
			index[k] = 0;
			strncat(parts, blob + 8 * (pick - '1'), 8);
		}
	}
	digest(b, sizeof b, parts, "", "");
	hex(b, sizeof b, hash);
	return OK;
}

int AAL2GenQAKey(const char *index, const char *hash, const char *user, char *key)
{
	unsigned char b[16];
	if (!index || !hash || !user)
		return E_ARG;
	digest(b, sizeof b, index, hash, user);
	hex(b, sizeof b, key);
	return OK;
}

/* each hex digit less the matching digit of the token's response to the challenge */
int AAL2QADecryptQABlob(char *dp, KernelParms *kp, const char *challenge, const char *encrypted, char *blob, int size)
{
	char resp[8];
	Token t;
	int rc = load(dp, &t);
	if (rc)
		return rc;
	if (!encrypted || (int)strlen(encrypted) != size || size > 72)
		return E_LENGTH;
	response(&t, kp, challenge, 0, resp);
	for (int i = 0; i < size; i++)
	{
		int v = hexval(encrypted[i]);
		if (v < 0)
			return E_ARG;
		blob[i] = "0123456789ABCDEF"[(v - (resp[i % 6] - '0') + 16) % 16];
	}
	blob[size] = 0;
	return OK;
}
