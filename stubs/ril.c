/*
 * Stand-in for the phone's ril.dll, built as libril.so: not the phone's radio interface layer but
 * a small device that lets RIL's code run off the phone. Each command returns a new positive id
 * at once; its result comes later from the stand-in's own thread, in the order of the calls.
 *
 * Power-on state, taken again whenever a handle opens while none other is open: no calls, PIN
 * 1234, PUK 12345678, SIM lock off, 3 PIN tries and 10 PUK tries left, standard privacy,
 * roaming mode AUTOMATICA, the modem in GSM mode, SMS kept on the phone.
 * A command the device refuses gets RESULT_REFUSED; one on a null or closed handle gets E_FAIL.
 * The stand-in's own values: SMS_STORE_PHONE 1 and SMS_STORE_RUIM 2 in CDMASMSCONFIG's
 * StoreType, SMS_ROUTE 0 in its RouteType, CALLINFO_PARAM_ID 1 in each call record's dwParams,
 * and the serving cells below.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t DWORD;
typedef int32_t HRESULT;
typedef void (*RILRESULTCALLBACK)(DWORD dwCode, HRESULT hrCmdID, const void *lpData, DWORD cbData, DWORD dwParam);
typedef void (*RILNOTIFYCALLBACK)(DWORD dwCode, const void *lpData, DWORD cbData, DWORD dwParam);

#define E_FAIL ((HRESULT)0x80004005)
#define RIL_RESULT_OK 0x00000001
#define RESULT_REFUSED 0x00000004

#define RIL_CALLCMD_RELEASECALL 0x00000003
#define RIL_CALLCMD_RELEASEALLCALLS 0x0000000B
#define RIL_NOTIFY_CALLSTATECHANGED 0x00010005
#define RIL_DEVSPECIFIC_GET_PIN_RETRY 0x00020004
#define RIL_DEVSPECIFIC_IS_RUIM_ENABLED 0x0020000C
#define RIL_DEVSPECIFIC_GET_SMS_STORAGE_CONFIG 0x00800001
#define RIL_DEVSPECIFIC_SET_SMS_STORAGE_PHONE 0x00800003
#define RIL_DEVSPECIFIC_SET_SMS_STORAGE_RUIM 0x00800002
#define RIL_DEVSPECIFIC_SWITCHMODEMTOCDMAMODE 0x00100001
#define RIL_DEVSPECIFIC_SWITCHMODEMTOGSMMODE 0x00100002
#define RIL_ROAMMODE_HOMEONLY 0x00000001
#define RIL_ROAMMODE_AUTOMATICA 0x00000002
#define RIL_ROAMMODE_AUTOMATICB 0x00000003
#define RIL_POSITIONTYPE_GSM 0x00000001
#define RIL_POSITIONTYPE_CDMA 0x00000004
#define RIL_CALLPRIVACY_STANDARD 0x00000001
#define RIL_CALLPRIVACY_ENHANCED 0x00000002
#define RIL_LOCKFACILITY_SIM 0x00000004
#define RIL_LOCKINGSTATUS_DISABLED 0x00000001
#define RIL_LOCKINGSTATUS_ENABLED 0x00000002
#define RIL_LOCKEDSTATE_READY 0x00000001
#define RIL_LOCKEDSTATE_SIM_PUK 0x00000003
#define RIL_PASSWORDTYPE_PIN 0x00000001
#define RIL_READYSTATE_SIM 0x00000002
#define RIL_READYSTATE_UNLOCKED 0x00000008
#define RILDEVSPEC_SIZE 12
#define RILCALLINFO_SIZE 1072

#define SMS_STORE_PHONE 1
#define SMS_STORE_RUIM 2
#define SMS_ROUTE 0
#define CALLINFO_PARAM_ID 1
#define MAX_CALLS 8
#define PIN_TRIES 3
#define PUK_TRIES 10
#define DTMF_DIGITS "0123456789*#ABCD"

/* An open or closed handle. Handles are never freed, so a closed one stays closed. */
typedef struct handle
{
    struct handle *next;
    int open;
    RILRESULTCALLBACK result;
    RILNOTIFYCALLBACK notify;
    DWORD classes, param;
} handle;

/* A result or notification waiting for the stand-in's thread, with its own copy of the data. */
typedef struct event
{
    struct event *next;
    handle *h;
    int is_result;
    DWORD code;
    HRESULT id;
    DWORD cb;
    unsigned char data[];
} event;

static struct device
{
    DWORD calls[MAX_CALLS], ncalls, next_call, tones;
    char pin[16], puk[16];
    DWORD lock_enabled, pin_tries, puk_tries, privacy, roaming, cdma, sms_store;
} dev;

static const struct device power_on = {
    .next_call = 1, .pin = "1234", .puk = "12345678", .pin_tries = PIN_TRIES, .puk_tries = PUK_TRIES,
    .privacy = RIL_CALLPRIVACY_STANDARD, .roaming = RIL_ROAMMODE_AUTOMATICA, .sms_store = SMS_STORE_PHONE,
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t queued = PTHREAD_COND_INITIALIZER;
static handle *handles;
static event *head, *tail;
static HRESULT last_id;
static int started;

/* The stand-in's thread: calls each queued event's callback, outside the lock, if its handle is open. */
static void *deliver(void *unused)
{
    pthread_mutex_lock(&lock);
    for (;;)
    {
        while (!head)
            pthread_cond_wait(&queued, &lock);
        event *e = head;
        head = e->next;
        handle h = *e->h;
        pthread_mutex_unlock(&lock);
        if (h.open && e->is_result)
            h.result(e->code, e->id, e->cb ? e->data : NULL, e->cb, h.param);
        else if (h.open)
            h.notify(e->code, NULL, 0, h.param);
        free(e);
        pthread_mutex_lock(&lock);
    }
    return unused;
}

static void enqueue(handle *h, int is_result, DWORD code, HRESULT id, const void *data, DWORD cb)
{
    event *e = calloc(1, sizeof *e + cb);
    *e = (event){ NULL, h, is_result, code, id, cb };
    if (cb)
        memcpy(e->data, data, cb);
    if (head)
        tail->next = e;
    else
        head = e;
    tail = e;
    pthread_cond_signal(&queued);
}

/* Sends a notification to each open handle whose class mask holds the code's high word. */
static void notify(DWORD code)
{
    for (handle *h = handles; h; h = h->next)
        if (h->open && (h->classes & code & 0xFFFF0000))
            enqueue(h, 0, code, 0, NULL, 0);
}

/* Queues h's result under a new command id, leaves the lock and returns the id. */
static HRESULT reply(handle *h, int ok, const void *data, DWORD cb)
{
    HRESULT id = ++last_id;
    enqueue(h, 1, ok ? RIL_RESULT_OK : RESULT_REFUSED, id, ok ? data : NULL, ok ? cb : 0);
    pthread_mutex_unlock(&lock);
    return id;
}

/* Takes the lock for a command on h, or returns E_FAIL at once for a null or closed handle. */
#define BEGIN(h)                         \
    pthread_mutex_lock(&lock);           \
    if (!(h) || !(h)->open)              \
    {                                    \
        pthread_mutex_unlock(&lock);     \
        return E_FAIL;                   \
    }

/* Sets *field to value when the device takes the command, and replies. */
static HRESULT set_if(handle *h, int ok, DWORD *field, DWORD value)
{
    if (ok)
        *field = value;
    return reply(h, ok, NULL, 0);
}

/* Ends call id, or every call when all is set; returns how many ended and notifies a change. */
static int end_calls(int all, DWORD id)
{
    DWORD kept = 0, ended;
    for (DWORD i = 0; i < dev.ncalls; i++)
        if (!all && dev.calls[i] != id)
            dev.calls[kept++] = dev.calls[i];
    ended = dev.ncalls - kept;
    dev.ncalls = kept;
    if (ended)
        notify(RIL_NOTIFY_CALLSTATECHANGED);
    return ended;
}

/* Checks a password: a wrong one uses a try, the right one gives them all back; none left refuses all. */
static int check(const char *given, const char *right, DWORD *tries, DWORD all)
{
    if (*tries == 0)
        return 0;
    if (strcmp(given, right))
    {
        --*tries;
        return 0;
    }
    *tries = all;
    return 1;
}

HRESULT RIL_Initialize(DWORD dwIndex, RILRESULTCALLBACK pfnResult, RILNOTIFYCALLBACK pfnNotify, DWORD dwNotificationClasses, DWORD dwParam, handle **lphRil)
{
    pthread_t thread;
    handle *h = calloc(1, sizeof *h);
    *h = (handle){ handles, 1, pfnResult, pfnNotify, dwNotificationClasses, dwParam };
    pthread_mutex_lock(&lock);
    handle *other = handles;
    while (other && !other->open)
        other = other->next;
    if (!other)
        dev = power_on;
    if (!started && pthread_create(&thread, NULL, deliver, NULL) == 0)
        started = pthread_detach(thread) == 0;
    handles = h;
    *lphRil = h;
    pthread_mutex_unlock(&lock);
    return 0;
}

HRESULT RIL_Deinitialize(handle *h)
{
    BEGIN(h);
    h->open = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

HRESULT RIL_Dial(handle *h, const char *lpszAddress, DWORD dwType, DWORD dwOptions)
{
    BEGIN(h);
    int ok = lpszAddress && *lpszAddress && dev.ncalls < MAX_CALLS;
    if (ok)
    {
        dev.calls[dev.ncalls++] = dev.next_call++;
        notify(RIL_NOTIFY_CALLSTATECHANGED);
    }
    return reply(h, ok, NULL, 0);
}

HRESULT RIL_Hangup(handle *h)
{
    BEGIN(h);
    end_calls(1, 0);
    return reply(h, 1, NULL, 0);
}

HRESULT RIL_ManageCalls(handle *h, DWORD dwCommand, DWORD dwID)
{
    BEGIN(h);
    int all = dwCommand == RIL_CALLCMD_RELEASEALLCALLS;
    int ok = (all || dwCommand == RIL_CALLCMD_RELEASECALL) && (end_calls(all, dwID) || all);
    return reply(h, ok, NULL, 0);
}

HRESULT RIL_GetCallList(handle *h)
{
    BEGIN(h);
    unsigned char list[MAX_CALLS * RILCALLINFO_SIZE] = { 0 };
    for (DWORD i = 0; i < dev.ncalls; i++)
    {
        DWORD header[3] = { RILCALLINFO_SIZE, CALLINFO_PARAM_ID, dev.calls[i] };
        memcpy(list + i * RILCALLINFO_SIZE, header, sizeof header);
    }
    return reply(h, 1, list, dev.ncalls * RILCALLINFO_SIZE);
}

/* The bit of a DTMF digit's tone, or 0 for a character that is not a digit. */
static DWORD tone(char ch)
{
    const char *digit = ch ? strchr(DTMF_DIGITS, ch) : NULL;
    return digit ? 1u << (digit - DTMF_DIGITS) : 0;
}

HRESULT RIL_StartDTMF(handle *h, char ch)
{
    BEGIN(h);
    return set_if(h, dev.ncalls && tone(ch), &dev.tones, dev.tones | tone(ch));
}

HRESULT RIL_StopDTMF(handle *h, char ch)
{
    BEGIN(h);
    return set_if(h, (dev.tones & tone(ch)) != 0, &dev.tones, dev.tones & ~tone(ch));
}

HRESULT RIL_GetLockingStatus(handle *h, DWORD dwFacility, DWORD dwPassword)
{
    BEGIN(h);
    DWORD status = dev.lock_enabled ? RIL_LOCKINGSTATUS_ENABLED : RIL_LOCKINGSTATUS_DISABLED;
    return reply(h, dwFacility == RIL_LOCKFACILITY_SIM, &status, sizeof status);
}

HRESULT RIL_SetLockingStatus(handle *h, DWORD dwFacility, const char *lpszPassword, DWORD dwStatus)
{
    BEGIN(h);
    int ok = dwFacility == RIL_LOCKFACILITY_SIM
        && (dwStatus == RIL_LOCKINGSTATUS_ENABLED || dwStatus == RIL_LOCKINGSTATUS_DISABLED)
        && check(lpszPassword, dev.pin, &dev.pin_tries, PIN_TRIES);
    return set_if(h, ok, &dev.lock_enabled, dwStatus == RIL_LOCKINGSTATUS_ENABLED);
}

HRESULT RIL_ChangeLockingPassword(handle *h, DWORD dwFacility, DWORD dwOldPasswordType, const char *lpszOldPassword, const char *lpszNewPassword)
{
    BEGIN(h);
    int ok = dwFacility == RIL_LOCKFACILITY_SIM && dwOldPasswordType == RIL_PASSWORDTYPE_PIN
        && strlen(lpszNewPassword) < sizeof dev.pin
        && check(lpszOldPassword, dev.pin, &dev.pin_tries, PIN_TRIES);
    if (ok)
        strcpy(dev.pin, lpszNewPassword);
    return reply(h, ok, NULL, 0);
}

HRESULT RIL_GetPhoneLockedState(handle *h)
{
    BEGIN(h);
    DWORD state = dev.pin_tries ? RIL_LOCKEDSTATE_READY : RIL_LOCKEDSTATE_SIM_PUK;
    return reply(h, 1, &state, sizeof state);
}

HRESULT RIL_UnlockPhone(handle *h, const char *lpszPassword, const char *lpszNewPassword)
{
    BEGIN(h);
    int ok = strlen(lpszNewPassword) < sizeof dev.pin && check(lpszPassword, dev.puk, &dev.puk_tries, PUK_TRIES);
    if (ok)
    {
        strcpy(dev.pin, lpszNewPassword);
        dev.pin_tries = PIN_TRIES;
    }
    return reply(h, ok, NULL, 0);
}

HRESULT RIL_SetPreferredPrivacyMode(handle *h, DWORD dwPreferredPrivacyMode)
{
    BEGIN(h);
    int ok = dwPreferredPrivacyMode == RIL_CALLPRIVACY_STANDARD || dwPreferredPrivacyMode == RIL_CALLPRIVACY_ENHANCED;
    return set_if(h, ok, &dev.privacy, dwPreferredPrivacyMode);
}

HRESULT RIL_GetPreferredPrivacyMode(handle *h)
{
    BEGIN(h);
    return reply(h, 1, &dev.privacy, sizeof dev.privacy);
}

HRESULT RIL_SetRoamingMode(handle *h, DWORD dwRoamingMode)
{
    BEGIN(h);
    int ok = dwRoamingMode >= RIL_ROAMMODE_HOMEONLY && dwRoamingMode <= RIL_ROAMMODE_AUTOMATICB;
    return set_if(h, ok, &dev.roaming, dwRoamingMode);
}

HRESULT RIL_GetRoamingMode(handle *h)
{
    BEGIN(h);
    return reply(h, 1, &dev.roaming, sizeof dev.roaming);
}

/* The serving cell: RILPOSITIONINFOGSM_IN in GSM mode, RILPOSITIONINFOCDMA_IN in CDMA mode. */
HRESULT RIL_GetPositionInfo(handle *h)
{
    BEGIN(h);
    /* cbSize, dwParams, dwType, date, MCC 1, MNC 1, LAC 100, cell 1000, then the rest */
    DWORD gsm[16] = { sizeof gsm, 0, RIL_POSITIONTYPE_GSM, 0, 0, 0, 0, 1, 1, 100, 1000 };
    /* cbSize, dwParams, dwType, date, NID 1, SID 2, base station 3, then the rest */
    DWORD cdma[15] = { sizeof cdma, 0, RIL_POSITIONTYPE_CDMA, 0, 0, 0, 0, 1, 2, 3 };
    return dev.cdma ? reply(h, 1, cdma, sizeof cdma) : reply(h, 1, gsm, sizeof gsm);
}

/* Either form: a longer call's extra arguments are not read. */
HRESULT RIL_GetEquipmentState(handle *h)
{
    BEGIN(h);
    DWORD state[5] = { sizeof state, 0, 0, 0, RIL_READYSTATE_SIM | (dev.pin_tries ? RIL_READYSTATE_UNLOCKED : 0) };
    return reply(h, 1, state, sizeof state);
}

/* Either form. dwCmd is the buffer's first uint; no command here reads a payload. */
HRESULT RIL_DevSpecific(handle *h, const unsigned char *lpbParams, DWORD dwSize)
{
    BEGIN(h);
    DWORD cmd = 0, out[2], cb = 0;
    if (lpbParams && dwSize >= RILDEVSPEC_SIZE)
        memcpy(&cmd, lpbParams, sizeof cmd);
    switch (cmd)
    {
    case RIL_DEVSPECIFIC_GET_PIN_RETRY:
        out[0] = dev.pin_tries;
        out[1] = dev.puk_tries;
        cb = 8;
        break;
    case RIL_DEVSPECIFIC_IS_RUIM_ENABLED:
        out[0] = dev.cdma;
        cb = 4;
        break;
    case RIL_DEVSPECIFIC_GET_SMS_STORAGE_CONFIG:
        out[0] = SMS_ROUTE;
        out[1] = dev.sms_store;
        cb = 8;
        break;
    case RIL_DEVSPECIFIC_SET_SMS_STORAGE_PHONE:
    case RIL_DEVSPECIFIC_SET_SMS_STORAGE_RUIM:
        dev.sms_store = cmd == RIL_DEVSPECIFIC_SET_SMS_STORAGE_PHONE ? SMS_STORE_PHONE : SMS_STORE_RUIM;
        break;
    case RIL_DEVSPECIFIC_SWITCHMODEMTOCDMAMODE:
    case RIL_DEVSPECIFIC_SWITCHMODEMTOGSMMODE:
        dev.cdma = cmd == RIL_DEVSPECIFIC_SWITCHMODEMTOCDMAMODE;
        break;
    default:
        return reply(h, 0, NULL, 0);
    }
    return reply(h, 1, out, cb);
}
