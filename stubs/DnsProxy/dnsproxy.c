/* Stand-in for WindowsDNSProxy.dll, the product's native DNS proxy (not available here). It
   does not resolve DNS: it keeps what the Dns container tells it (protection, port, bypass
   address and lists, direct IP action, certificate, servers, users, network and customer
   state) and gives it back through its state, action, property and log calls, as the proxy
   would report it. Mapped for Mono by the <dllmap> in Dns.Services.dll.config. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { IDLE, INITIALIZING, RUNNING, FATAL, STOPPED };
enum { NONE, PROTECTED, PAUSED };
enum { SWITCH_ENABLED, SWITCH_DISABLED };
enum { TRACE, DEBUG, INFO, WARNING, ERROR_LEVEL, FATAL_LEVEL, TRACE_POSITIVE, TRACE_NEGATIVE, MESSAGE, CONNECTION };
enum { GONE_ONLINE, GONE_OFFLINE, CAPTIVE_ACTIVE, CAPTIVE_GONE, NETWORK_CHANGED };
enum { ACTION_NONE = -1, ACTION_PING = 0, ACTION_RENEW_CERTS = 1 };

typedef struct { int32_t state; const char *remoteEmail; } ExplicitUser;
typedef struct { int32_t state; const char *localUsername; const char *localEmail; const char *remoteEmail; } ImplicitUser;
typedef struct { int32_t sessionId; const char *sid; uint8_t switchState; ImplicitUser implicitUser; ExplicitUser explicitUser; } UserSession;
typedef struct { const char *hostname; const char *ip; int32_t priority; } ServerRecord;

typedef struct LogLine { int level; char *text; struct LogLine *next; } LogLine;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int state = IDLE, protection = 0, port = 0, directIpAction = 0, ignoreLocal = 0;
static int customerValid = 0, antiTamperValid = 0, usersEnabled = 0, network = GONE_ONLINE;
static int servers = 0, domainBypasses = 0, ipBypasses = 0, users = 0, overrideSwitch = SWITCH_ENABLED;
static int haveCertificate = 0, authorities = 0, renewAsked = 0, policyApplied = 0;
static char bypassIp[64], primaryServer[64], mainUser[256], dumpFile[1024];
static LogLine *logHead, *logTail;
static int propertyCursor = -1;

static void logLine(int level, const char *format, ...);

#include <stdarg.h>
static void logLine(int level, const char *format, ...)
{
    char text[1024];
    va_list args;
    va_start(args, format);
    vsnprintf(text, sizeof text, format, args);
    va_end(args);
    LogLine *line = calloc(1, sizeof *line);
    line->level = level;
    line->text = strdup(text);
    if (logTail) logTail->next = line; else logHead = line;
    logTail = line;
}

static void copy(char *target, size_t size, const char *source)
{
    snprintf(target, size, "%s", source ? source : "");
}

unsigned char StartProxy(void)
{
    pthread_mutex_lock(&lock);
    state = RUNNING;
    logLine(INFO, "Proxy started");
    pthread_mutex_unlock(&lock);
    return 1;
}

void SetDumpFileName(const char *file) { pthread_mutex_lock(&lock); copy(dumpFile, sizeof dumpFile, file); pthread_mutex_unlock(&lock); }
void OnDnsPolicyChanged(void) { pthread_mutex_lock(&lock); policyApplied = 1; logLine(INFO, "Policy applied: %d domain and %d address bypasses", domainBypasses, ipBypasses); pthread_mutex_unlock(&lock); }

void OnSetProtection(int enable)
{
    pthread_mutex_lock(&lock);
    protection = enable != 0;
    logLine(INFO, "Protection %s", protection ? "enabled" : "disabled");
    pthread_mutex_unlock(&lock);
}

void SetTlsCert(const char *cert, const char *intermediate, const char *privateKey, const char **rootCerts, int rootCertLen)
{
    pthread_mutex_lock(&lock);
    haveCertificate = cert && *cert && privateKey && *privateKey;
    authorities = rootCertLen;
    if (haveCertificate) renewAsked = 0;
    logLine(INFO, "TLS certificate %s with %d authorities", haveCertificate ? "set" : "missing", rootCertLen);
    pthread_mutex_unlock(&lock);
}

void SetUsersContext(const UserSession *contexts, int contextLen, int enabled, int userOverride)
{
    pthread_mutex_lock(&lock);
    users = contextLen;
    usersEnabled = enabled != 0;
    overrideSwitch = contextLen > 0 ? contexts[0].switchState : SWITCH_ENABLED;
    copy(mainUser, sizeof mainUser, contextLen > 0 ? (contexts[0].implicitUser.remoteEmail ? contexts[0].implicitUser.remoteEmail : contexts[0].implicitUser.localUsername) : "");
    logLine(INFO, "User contexts set: %d", contextLen);
    pthread_mutex_unlock(&lock);
}

void NetworkChanged(int change)
{
    pthread_mutex_lock(&lock);
    network = change;
    logLine(INFO, "Network changed: %d", change);
    pthread_mutex_unlock(&lock);
}

void AntiTamperPasswordChanged(int valid) { pthread_mutex_lock(&lock); antiTamperValid = valid != 0; pthread_mutex_unlock(&lock); }
void CustomerTokenChanged(int valid) { pthread_mutex_lock(&lock); customerValid = valid != 0; logLine(INFO, "Customer %s", customerValid ? "valid" : "invalid"); pthread_mutex_unlock(&lock); }

void UpdateConnectionLog(void)
{
    pthread_mutex_lock(&lock);
    logLine(CONNECTION, "servers=%d; primary=%s; port=%d; bypassIp=%s; network=%s", servers, primaryServer, port, bypassIp,
            network == GONE_OFFLINE ? "offline" : network == CAPTIVE_ACTIVE ? "captive" : "online");
    pthread_mutex_unlock(&lock);
}

void UpdateMessageLog(void)
{
    pthread_mutex_lock(&lock);
    logLine(MESSAGE, "protection=%s; users=%d; domainBypasses=%d; ipBypasses=%d; directIp=%d", protection ? "on" : "off", users, domainBypasses, ipBypasses, directIpAction);
    pthread_mutex_unlock(&lock);
}

void SetBypasslist(const char **list, int len) { pthread_mutex_lock(&lock); domainBypasses = len; pthread_mutex_unlock(&lock); }
void SetIpBypasslist(const char **list, int len) { pthread_mutex_lock(&lock); ipBypasses = len; pthread_mutex_unlock(&lock); }
void SetDirectIpAction(int action) { pthread_mutex_lock(&lock); directIpAction = action; pthread_mutex_unlock(&lock); }
void SetIgnoreLocalTraffic(int ignore) { pthread_mutex_lock(&lock); ignoreLocal = ignore != 0; pthread_mutex_unlock(&lock); }
void SetBypassIp(const char *ip) { pthread_mutex_lock(&lock); copy(bypassIp, sizeof bypassIp, ip); pthread_mutex_unlock(&lock); }
void SetPort(int value) { pthread_mutex_lock(&lock); port = value; pthread_mutex_unlock(&lock); }

void SetServerIps(const ServerRecord *records, int len)
{
    pthread_mutex_lock(&lock);
    servers = len;
    int best = -1;
    for (int i = 0; i < len; i++)
        if (best < 0 || records[i].priority < records[best].priority) best = i;
    copy(primaryServer, sizeof primaryServer, best >= 0 ? records[best].ip : "");
    logLine(INFO, "DNS servers set: %d", len);
    pthread_mutex_unlock(&lock);
}

/* A running proxy with protection on and servers to forward to protects; off, it is paused. */
uint32_t PollState(void)
{
    pthread_mutex_lock(&lock);
    int subState = !protection ? PAUSED : (servers > 0 && network != GONE_OFFLINE) ? PROTECTED : NONE;
    uint32_t packed = ((uint32_t)state << 16) | ((uint32_t)subState << 8) | (uint32_t)overrideSwitch;
    pthread_mutex_unlock(&lock);
    return packed;
}

/* Without a certificate the proxy asks once for one to be issued. */
int PollAction(void)
{
    pthread_mutex_lock(&lock);
    int action = ACTION_NONE;
    if (state == RUNNING && !haveCertificate && !renewAsked) {
        renewAsked = 1;
        action = ACTION_RENEW_CERTS;
    }
    pthread_mutex_unlock(&lock);
    return action;
}

void StartPollProperties(void) { pthread_mutex_lock(&lock); propertyCursor = 0; pthread_mutex_unlock(&lock); }
void StopPollProperties(void) { pthread_mutex_lock(&lock); propertyCursor = -1; pthread_mutex_unlock(&lock); }

unsigned char PollProperty(char *key, uint32_t keyLen, char *value, uint32_t valueLen)
{
    char text[256];
    const char *name = NULL;
    pthread_mutex_lock(&lock);
    switch (propertyCursor) {
    case 0: name = "EnableSwitch"; snprintf(text, sizeof text, "%d", protection && overrideSwitch == SWITCH_ENABLED); break;
    case 1: name = "HaveCertificate"; snprintf(text, sizeof text, "%d", haveCertificate); break;
    case 2: name = "HavePolicy"; snprintf(text, sizeof text, "%d", policyApplied && servers > 0); break;
    case 3: name = "AntiTamperPasswordValid"; snprintf(text, sizeof text, "%d", antiTamperValid); break;
    case 4: name = "CustomerTokenValid"; snprintf(text, sizeof text, "%d", customerValid); break;
    case 5: name = "NotInCaptiveNetwork"; snprintf(text, sizeof text, "%d", network != CAPTIVE_ACTIVE); break;
    case 6: name = "NetworkOnline"; snprintf(text, sizeof text, "%d", network != GONE_OFFLINE); break;
    case 7: name = "ServerAvailable"; snprintf(text, sizeof text, "%d", servers > 0 && network != GONE_OFFLINE); break;
    /* No packet-filter driver exists here. */
    case 8: name = "DriverLoaded"; snprintf(text, sizeof text, "%d", 0); break;
    }
    if (name) {
        copy(key, keyLen, name);
        copy(value, valueLen, text);
        propertyCursor++;
    }
    pthread_mutex_unlock(&lock);
    return name != NULL;
}

void StartPollLogs(void) { }
void StopPollLogs(void) { }

unsigned char LogDrained(void)
{
    pthread_mutex_lock(&lock);
    int drained = logHead == NULL;
    pthread_mutex_unlock(&lock);
    return drained;
}

int GetNextLogLineSize(void)
{
    pthread_mutex_lock(&lock);
    int size = logHead ? (int)strlen(logHead->text) + 1 : -1;
    pthread_mutex_unlock(&lock);
    return size;
}

int PollLog(char *buffer, uint32_t bufferLen)
{
    pthread_mutex_lock(&lock);
    int level = INFO;
    LogLine *line = logHead;
    if (line) {
        level = line->level;
        copy(buffer, bufferLen, line->text);
        logHead = line->next;
        if (!logHead) logTail = NULL;
        free(line->text);
        free(line);
    } else if (bufferLen > 0) {
        buffer[0] = 0;
    }
    pthread_mutex_unlock(&lock);
    return level;
}
