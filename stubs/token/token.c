/* Stand-in for the vendor smart-card token and its PKCS#11 library: hands every standard call to SoftHSM2 and adds the vendor objects and ETC_* exports. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef unsigned long CK_ULONG;
typedef CK_ULONG CK_RV;
typedef unsigned char CK_BYTE;
typedef struct { CK_ULONG type; void *pValue; CK_ULONG ulValueLen; } CK_ATTRIBUTE;
typedef CK_RV (*CK_FN)();

/* CK_FUNCTION_LIST: a version, then the 68 functions of PKCS#11 2.40 in their standard order. */
enum { F_INITIALIZE, F_FINALIZE, F_GETINFO, F_GETFUNCTIONLIST, F_GETSLOTLIST, F_GETSLOTINFO, F_GETTOKENINFO,
       F_GETMECHANISMLIST, F_GETMECHANISMINFO, F_INITTOKEN, F_INITPIN, F_SETPIN, F_OPENSESSION, F_CLOSESESSION,
       F_CLOSEALLSESSIONS, F_GETSESSIONINFO, F_GETOPERATIONSTATE, F_SETOPERATIONSTATE, F_LOGIN, F_LOGOUT,
       F_CREATEOBJECT, F_COPYOBJECT, F_DESTROYOBJECT, F_GETOBJECTSIZE, F_GETATTRIBUTEVALUE, F_SETATTRIBUTEVALUE,
       F_FINDOBJECTSINIT, F_FINDOBJECTS, F_FINDOBJECTSFINAL, F_COUNT = 68 };
typedef struct { CK_BYTE major, minor; CK_FN fn[F_COUNT]; } CK_FUNCTION_LIST;

#define CKR_OK 0x0UL
#define CKR_ARGUMENTS_BAD 0x7UL
#define CKR_ATTRIBUTE_TYPE_INVALID 0x12UL
#define CKR_OBJECT_HANDLE_INVALID 0x82UL
#define CKR_OPERATION_ACTIVE 0x90UL
#define CKR_OPERATION_NOT_INITIALIZED 0x91UL
#define CKR_PIN_INCORRECT 0xA0UL
#define CKR_PIN_LEN_RANGE 0xA2UL
#define CKR_PIN_LOCKED 0xA4UL
#define CKR_USER_ALREADY_LOGGED_IN 0x100UL
#define CKR_USER_NOT_LOGGED_IN 0x101UL
#define CKR_BUFFER_TOO_SMALL 0x150UL
#define CKR_MAX_SEQUENCE 0x00800000UL /* vendor password problem: numeric sequence too long */
#define CKA_CLASS 0x0UL
#define CKA_HW_FEATURE_TYPE 0x300UL
#define CKO_HW_FEATURE 0x5UL
#define CKU_SO 0UL
#define CKU_USER 1UL
#define CKF_RW_SESSION 0x2UL
#define CKF_SERIAL_SESSION 0x4UL
#define CKF_TOKEN_INITIALIZED 0x400UL
#define UNAVAILABLE (~0UL)

#define HW_TOKEN_OBJECT 0x80005002UL
#define HW_PIN_POLICY 0x80005003UL
#define HW_PIN_CONFIG 0x8000500AUL
#define ETCKA_IDP_CC_LINK 0x80001161UL
#define ETCKA_PIN_ROLE_ID 0x80001219UL
#define LINK_ADMIN_BROKEN 0x2UL

/* Vendor object handles lie far above those of SoftHSM. */
#define VENDOR_HANDLE 0x7F000000UL
#define MAX_ATTRS 16
#define MAX_OBJECTS 8
#define MAX_SEARCHES 64

typedef struct { CK_ULONG type; CK_ULONG len; CK_BYTE value[64]; } attr_t;
typedef struct { int used; int count; attr_t attrs[MAX_ATTRS]; } object_t;
typedef struct { CK_ULONG session; int active; int pos; int count; CK_ULONG handles[MAX_OBJECTS]; } search_t;

static CK_FUNCTION_LIST *backend;
/* One session held open per slot, so object handles stay valid between the caller's sessions as
   on the device (SoftHSM drops them when a slot's last session closes). */
static struct { CK_ULONG slot, session; } keepers[16];
static CK_FUNCTION_LIST functions;
static CK_ULONG link_state;
static object_t objects[MAX_OBJECTS];
static search_t searches[MAX_SEARCHES];

/* PIN roles: token password, admin (SO), digital signature PIN and PUK. */
static const CK_ULONG roles[4] = { 0x1UL, 0x0UL, 0x80000002UL, 0x80000003UL };
static CK_ULONG retries_left[4] = { 10, 10, 3, 10 };
static const CK_ULONG retries_max[4] = { 10, 10, 3, 10 };
static const CK_ULONG retries_limit[4] = { 15, 15, 10, 15 };

/* Factory PIN policies (token password, digital signature PIN): min, max, numbers, upper, lower,
   special, non-alpha (0 permitted, 1 forbidden, 2 mandatory), max repeated, sequence, adjacent. */
static const CK_ULONG policy_ids[11] = { 0x80001202UL, 0x8000120FUL, 0x8000120AUL, 0x8000120BUL, 0x8000120CUL,
                                        0x8000120DUL, 0x80001214UL, 0x80001209UL, 0x80001216UL, 0x80001217UL, 0x80001203UL };
static const CK_ULONG policies[2][11] = { { 6, 16, 2, 0, 0, 0, 0, 3, 3, 0, 0 }, { 6, 8, 2, 1, 1, 1, 0, 3, 3, 0, 0 } };

/* Login state as the caller sees it, and as SoftHSM holds it on backend_slot. A logout only ends the
   caller's user login: SoftHSM stays logged in, so handles of private objects stay valid as on the
   device, until another role logs in or a PIN is set. */
static int logged_role = -1, backend_role = -1, open_sessions;
static CK_ULONG backend_slot = UNAVAILABLE;
static CK_BYTE known_pin[2][256];
static CK_ULONG known_pin_len[2];

static void forget_pins(void)
{
    memset(known_pin_len, 0, sizeof known_pin_len);
}

static void set_ulong(object_t *o, CK_ULONG type, CK_ULONG value)
{
    for (int i = 0; i < o->count; i++)
        if (o->attrs[i].type == type) { memcpy(o->attrs[i].value, &value, sizeof value); return; }
    attr_t *a = &o->attrs[o->count++];
    a->type = type;
    a->len = sizeof value;
    memcpy(a->value, &value, sizeof value);
}

static void make_objects(void)
{
    object_t *o = &objects[0];
    o->used = 1;
    set_ulong(o, CKA_CLASS, CKO_HW_FEATURE);
    set_ulong(o, CKA_HW_FEATURE_TYPE, HW_TOKEN_OBJECT);
    set_ulong(o, ETCKA_IDP_CC_LINK, link_state);
    for (int p = 0; p < 2; p++) {
        o = &objects[1 + p];
        o->used = 1;
        set_ulong(o, CKA_CLASS, CKO_HW_FEATURE);
        set_ulong(o, CKA_HW_FEATURE_TYPE, HW_PIN_POLICY);
        set_ulong(o, ETCKA_PIN_ROLE_ID, p == 0 ? roles[0] : roles[2]);
        for (int i = 0; i < 11; i++)
            set_ulong(o, policy_ids[i], policies[p][i]);
    }
    for (int r = 0; r < 4; r++) {
        o = &objects[3 + r];
        o->used = 1;
        set_ulong(o, CKA_CLASS, CKO_HW_FEATURE);
        set_ulong(o, CKA_HW_FEATURE_TYPE, HW_PIN_CONFIG);
        set_ulong(o, ETCKA_PIN_ROLE_ID, roles[r]);
        set_ulong(o, 0x80001225UL, retries_left[r]);
        set_ulong(o, 0x80001226UL, retries_max[r]);
        set_ulong(o, 0x80001227UL, retries_limit[r]);
    }
}

static CK_RV load_backend(void)
{
    if (backend)
        return CKR_OK;
    const char *path = getenv("TOKEN_STANDIN_BACKEND");
    void *lib = dlopen(path ? path : "/usr/lib/softhsm/libsofthsm2.so", RTLD_NOW | RTLD_LOCAL);
    if (!lib)
        return 0x5UL; /* CKR_GENERAL_ERROR */
    CK_RV (*get)(CK_FUNCTION_LIST **) = (CK_RV (*)(CK_FUNCTION_LIST **))dlsym(lib, "C_GetFunctionList");
    if (!get || get(&backend) != CKR_OK)
        return 0x5UL;
    return CKR_OK;
}

/* Each initialization starts the device afresh: link state from $TOKEN_STANDIN_LINK, full retries. */
static CK_RV initialize(void *args)
{
    const char *link = getenv("TOKEN_STANDIN_LINK");
    link_state = link ? strtoul(link, NULL, 0) : 0;
    memcpy(retries_left, retries_max, sizeof retries_left);
    memset(objects, 0, sizeof objects);
    memset(searches, 0, sizeof searches);
    memset(keepers, 0, sizeof keepers);
    logged_role = backend_role = -1;
    open_sessions = 0;
    forget_pins();
    make_objects();
    return backend->fn[F_INITIALIZE](args);
}

static const attr_t *find_attr(const object_t *o, CK_ULONG type)
{
    for (int i = 0; i < o->count; i++)
        if (o->attrs[i].type == type)
            return &o->attrs[i];
    return NULL;
}

static object_t *vendor_object(CK_ULONG handle)
{
    if (handle < VENDOR_HANDLE || handle >= VENDOR_HANDLE + MAX_OBJECTS || !objects[handle - VENDOR_HANDLE].used)
        return NULL;
    return &objects[handle - VENDOR_HANDLE];
}

static int is_hw_feature(const CK_ATTRIBUTE *tmpl, CK_ULONG count)
{
    for (CK_ULONG i = 0; i < count; i++)
        if (tmpl[i].type == CKA_CLASS && tmpl[i].pValue && tmpl[i].ulValueLen == sizeof(CK_ULONG)
            && *(CK_ULONG *)tmpl[i].pValue == CKO_HW_FEATURE)
            return 1;
    return 0;
}

static search_t *search_of(CK_ULONG session, int create)
{
    search_t *free_slot = NULL;
    for (int i = 0; i < MAX_SEARCHES; i++) {
        if (searches[i].active && searches[i].session == session)
            return &searches[i];
        if (!searches[i].active && !free_slot)
            free_slot = &searches[i];
    }
    if (!create || !free_slot)
        return NULL;
    memset(free_slot, 0, sizeof *free_slot);
    free_slot->session = session;
    return free_slot;
}

static void release_keeper(CK_ULONG slot)
{
    for (int i = 0; i < 16; i++)
        if (keepers[i].session && keepers[i].slot == slot) {
            backend->fn[F_CLOSESESSION](keepers[i].session);
            keepers[i].session = 0;
        }
}

static CK_RV open_session(CK_ULONG slot, CK_ULONG flags, void *application, CK_FN notify, CK_ULONG *session)
{
    int free_slot = -1, kept = 0;
    for (int i = 0; i < 16; i++) {
        kept |= keepers[i].session && keepers[i].slot == slot;
        if (!keepers[i].session && free_slot < 0)
            free_slot = i;
    }
    if (!kept && free_slot >= 0
        && backend->fn[F_OPENSESSION](slot, CKF_RW_SESSION | CKF_SERIAL_SESSION, NULL, NULL, &keepers[free_slot].session) == CKR_OK)
        keepers[free_slot].slot = slot;
    CK_RV rv = backend->fn[F_OPENSESSION](slot, flags, application, notify, session);
    open_sessions += rv == CKR_OK;
    return rv;
}

/* Closing the caller's last session ends its login, as on the device. */
static CK_RV close_session(CK_ULONG session)
{
    CK_RV rv = backend->fn[F_CLOSESESSION](session);
    if (rv == CKR_OK && --open_sessions <= 0) {
        open_sessions = 0;
        logged_role = -1;
    }
    return rv;
}

static CK_RV close_all_sessions(CK_ULONG slot)
{
    release_keeper(slot);
    open_sessions = 0;
    logged_role = -1;
    return backend->fn[F_CLOSEALLSESSIONS](slot);
}

static CK_RV init_token(CK_ULONG slot, CK_BYTE *so_pin, CK_ULONG so_pin_len, CK_BYTE *label)
{
    release_keeper(slot);
    logged_role = backend_role = -1;
    forget_pins();
    return backend->fn[F_INITTOKEN](slot, so_pin, so_pin_len, label);
}

/* Lists only slots with an initialized token: SoftHSM's spare slot for a new token is no device. */
static CK_RV get_slot_list(CK_BYTE present, CK_ULONG *list, CK_ULONG *count)
{
    CK_ULONG all[16], n = 16, kept = 0;
    CK_RV rv = backend->fn[F_GETSLOTLIST](present, all, &n);
    if (rv != CKR_OK)
        return rv;
    for (CK_ULONG i = 0; i < n; i++) {
        CK_ULONG info[64]; /* CK_TOKEN_INFO: its flags follow label, maker, model and serial (96 bytes) */
        if (backend->fn[F_GETTOKENINFO](all[i], info) == CKR_OK && (info[12] & CKF_TOKEN_INITIALIZED))
            all[kept++] = all[i];
    }
    if (list && *count < kept)
        rv = CKR_BUFFER_TOO_SMALL;
    else if (list)
        memcpy(list, all, kept * sizeof *all);
    *count = kept;
    return rv;
}

static CK_RV find_objects_init(CK_ULONG session, CK_ATTRIBUTE *tmpl, CK_ULONG count)
{
    if (!is_hw_feature(tmpl, count))
        return backend->fn[F_FINDOBJECTSINIT](session, tmpl, count);
    if (search_of(session, 0))
        return CKR_OPERATION_ACTIVE;
    search_t *s = search_of(session, 1);
    if (!s)
        return 0x31UL; /* CKR_DEVICE_MEMORY */
    s->active = 1;
    for (int h = 0; h < MAX_OBJECTS; h++) {
        int match = objects[h].used;
        for (CK_ULONG i = 0; match && i < count; i++) {
            const attr_t *a = find_attr(&objects[h], tmpl[i].type);
            match = a && a->len == tmpl[i].ulValueLen && memcmp(a->value, tmpl[i].pValue, a->len) == 0;
        }
        if (match)
            s->handles[s->count++] = VENDOR_HANDLE + h;
    }
    return CKR_OK;
}

static CK_RV find_objects(CK_ULONG session, CK_ULONG *handles, CK_ULONG max, CK_ULONG *found)
{
    search_t *s = search_of(session, 0);
    if (!s)
        return backend->fn[F_FINDOBJECTS](session, handles, max, found);
    *found = 0;
    while (*found < max && s->pos < s->count)
        handles[(*found)++] = s->handles[s->pos++];
    return CKR_OK;
}

static CK_RV find_objects_final(CK_ULONG session)
{
    search_t *s = search_of(session, 0);
    if (!s)
        return backend->fn[F_FINDOBJECTSFINAL](session);
    s->active = 0;
    return CKR_OK;
}

static CK_RV get_attribute_value(CK_ULONG session, CK_ULONG handle, CK_ATTRIBUTE *tmpl, CK_ULONG count)
{
    object_t *o = vendor_object(handle);
    if (!o)
        return handle >= VENDOR_HANDLE ? CKR_OBJECT_HANDLE_INVALID : backend->fn[F_GETATTRIBUTEVALUE](session, handle, tmpl, count);
    CK_RV rv = CKR_OK;
    for (CK_ULONG i = 0; i < count; i++) {
        const attr_t *a = find_attr(o, tmpl[i].type);
        if (!a) {
            tmpl[i].ulValueLen = UNAVAILABLE;
            rv = CKR_ATTRIBUTE_TYPE_INVALID;
        } else if (!tmpl[i].pValue) {
            tmpl[i].ulValueLen = a->len;
        } else if (tmpl[i].ulValueLen < a->len) {
            tmpl[i].ulValueLen = UNAVAILABLE;
            rv = CKR_BUFFER_TOO_SMALL;
        } else {
            memcpy(tmpl[i].pValue, a->value, a->len);
            tmpl[i].ulValueLen = a->len;
        }
    }
    return rv;
}

/* The token init object of the staged initialization is kept as the last vendor object. */
static CK_RV create_object(CK_ULONG session, CK_ATTRIBUTE *tmpl, CK_ULONG count, CK_ULONG *handle)
{
    if (!is_hw_feature(tmpl, count))
        return backend->fn[F_CREATEOBJECT](session, tmpl, count, handle);
    if (count > MAX_ATTRS)
        return CKR_ARGUMENTS_BAD;
    object_t *o = &objects[MAX_OBJECTS - 1];
    memset(o, 0, sizeof *o);
    for (CK_ULONG i = 0; i < count; i++) {
        if (tmpl[i].ulValueLen > sizeof o->attrs[i].value)
            return CKR_ARGUMENTS_BAD;
        o->attrs[i].type = tmpl[i].type;
        o->attrs[i].len = tmpl[i].ulValueLen;
        memcpy(o->attrs[i].value, tmpl[i].pValue, tmpl[i].ulValueLen);
    }
    o->count = (int)count;
    o->used = 1;
    *handle = VENDOR_HANDLE + MAX_OBJECTS - 1;
    return CKR_OK;
}

static int role_index(CK_ULONG user_type)
{
    return user_type == CKU_SO ? 1 : user_type == CKU_USER ? 0 : -1;
}

/* Counts wrong PINs per role; a role at zero retries is locked. */
static CK_RV login(CK_ULONG session, CK_ULONG user_type, CK_BYTE *pin, CK_ULONG len)
{
    int r = role_index(user_type);
    if (r < 0)
        return backend->fn[F_LOGIN](session, user_type, pin, len);
    if (retries_left[r] == 0)
        return CKR_PIN_LOCKED;
    if (logged_role >= 0)
        return CKR_USER_ALREADY_LOGGED_IN;
    CK_RV rv = CKR_OK;
    CK_ULONG info[4] = { UNAVAILABLE }; /* CK_SESSION_INFO: slot id, state, flags, device error */
    backend->fn[F_GETSESSIONINFO](session, info);
    int other_slot = info[0] != backend_slot;
    int other_pin = known_pin_len[r] != len || memcmp(known_pin[r], pin, len) != 0;
    /* Logging SoftHSM out would drop its private key handles; on the slot it is logged in on, a PIN
       other than the known one is wrong. */
    if (!other_slot && backend_role == r && known_pin_len[r] && other_pin)
        rv = CKR_PIN_INCORRECT;
    else if (other_slot || backend_role != r || other_pin) {
        backend->fn[F_LOGOUT](session);
        backend_role = -1;
        rv = backend->fn[F_LOGIN](session, user_type, pin, len);
    }
    if (rv == CKR_PIN_INCORRECT)
        retries_left[r]--;
    else if (rv == CKR_OK) {
        retries_left[r] = retries_max[r];
        logged_role = backend_role = r;
        backend_slot = info[0];
        known_pin_len[r] = len < sizeof known_pin[r] ? len : 0;
        memcpy(known_pin[r], pin, known_pin_len[r]);
    }
    set_ulong(&objects[3 + r], 0x80001225UL, retries_left[r]);
    return rv;
}

static CK_RV logout(CK_ULONG session)
{
    /* As the device: a logout without a login is refused. An SO login, under which SoftHSM refuses
       read-only sessions, ends in SoftHSM too. */
    if (logged_role < 0)
        return CKR_USER_NOT_LOGGED_IN;
    if (backend_role == role_index(CKU_SO) && backend->fn[F_LOGOUT](session) == CKR_OK)
        backend_role = -1;
    logged_role = -1;
    return CKR_OK;
}

static CK_RV set_pin(CK_ULONG session, CK_BYTE *old_pin, CK_ULONG old_len, CK_BYTE *new_pin, CK_ULONG new_len)
{
    CK_RV rv = backend->fn[F_SETPIN](session, old_pin, old_len, new_pin, new_len);
    if (rv == CKR_OK)
        forget_pins();
    return rv;
}

static CK_RV init_pin(CK_ULONG session, CK_BYTE *pin, CK_ULONG len)
{
    CK_RV rv = backend->fn[F_INITPIN](session, pin, len);
    if (rv == CKR_OK)
        forget_pins();
    return rv;
}

CK_RV C_GetFunctionList(CK_FUNCTION_LIST **list)
{
    if (!list)
        return CKR_ARGUMENTS_BAD;
    CK_RV rv = load_backend();
    if (rv != CKR_OK)
        return rv;
    functions = *backend;
    functions.fn[F_INITIALIZE] = (CK_FN)initialize;
    functions.fn[F_GETSLOTLIST] = (CK_FN)get_slot_list;
    functions.fn[F_OPENSESSION] = (CK_FN)open_session;
    functions.fn[F_CLOSESESSION] = (CK_FN)close_session;
    functions.fn[F_CLOSEALLSESSIONS] = (CK_FN)close_all_sessions;
    functions.fn[F_INITTOKEN] = (CK_FN)init_token;
    functions.fn[F_FINDOBJECTSINIT] = (CK_FN)find_objects_init;
    functions.fn[F_FINDOBJECTS] = (CK_FN)find_objects;
    functions.fn[F_FINDOBJECTSFINAL] = (CK_FN)find_objects_final;
    functions.fn[F_GETATTRIBUTEVALUE] = (CK_FN)get_attribute_value;
    functions.fn[F_CREATEOBJECT] = (CK_FN)create_object;
    functions.fn[F_LOGIN] = (CK_FN)login;
    functions.fn[F_LOGOUT] = (CK_FN)logout;
    functions.fn[F_SETPIN] = (CK_FN)set_pin;
    functions.fn[F_INITPIN] = (CK_FN)init_pin;
    functions.fn[F_GETFUNCTIONLIST] = (CK_FN)C_GetFunctionList;
    *list = &functions;
    return CKR_OK;
}

/* Re-initializes the token (the current SO PIN must match) and opens a session logged in as SO. */
CK_RV ETC_InitTokenInit(CK_ULONG slot, CK_BYTE *so_pin, CK_ULONG so_pin_len, CK_ULONG retry_counter, CK_BYTE *label, CK_ULONG *session)
{
    (void)retry_counter;
    CK_RV rv = init_token(slot, so_pin, so_pin_len, label);
    if (rv == CKR_OK)
        rv = open_session(slot, CKF_RW_SESSION | CKF_SERIAL_SESSION, NULL, NULL, session);
    if (rv == CKR_OK && (rv = login(*session, CKU_SO, so_pin, so_pin_len)) != CKR_OK)
        close_session(*session);
    objects[MAX_OBJECTS - 1].used = 0;
    return rv;
}

/* Ends the staged initialization: logs the SO out and closes its session. */
CK_RV ETC_InitTokenFinal(CK_ULONG session)
{
    logout(session);
    return close_session(session);
}

/* Sets the user PIN, checking the token password policy's length and longest numeric sequence; a
   refused PIN ends the staged initialization, so that it can start again with a corrected one. */
CK_RV ETC_InitPIN(CK_ULONG session, CK_BYTE *pin, CK_ULONG pin_len, CK_ULONG retry_counter, CK_BYTE to_be_changed)
{
    (void)retry_counter;
    (void)to_be_changed;
    CK_RV rv = pin_len < policies[0][0] || pin_len > policies[0][1] ? CKR_PIN_LEN_RANGE : CKR_OK;
    CK_ULONG run = 1;
    for (CK_ULONG i = 1; rv == CKR_OK && i < pin_len; i++) {
        int ascending = pin[i] >= '1' && pin[i] <= '9' && pin[i - 1] == pin[i] - 1;
        run = ascending ? run + 1 : 1;
        if (run > policies[0][8])
            rv = CKR_MAX_SEQUENCE;
    }
    if (rv == CKR_OK)
        rv = init_pin(session, pin, pin_len);
    if (rv != CKR_OK)
        ETC_InitTokenFinal(session);
    return rv;
}

/* Checks the admin PIN, sets the new one and clears the broken-admin state. */
CK_RV ETC_RepairRoleLink(CK_ULONG session, CK_ULONG user_type, CK_BYTE *admin_pin, CK_ULONG admin_pin_len,
                         CK_BYTE *new_admin_pin, CK_ULONG new_admin_pin_len, CK_BYTE *puk, CK_ULONG puk_len,
                         CK_BYTE *new_puk, CK_ULONG new_puk_len)
{
    (void)puk; (void)puk_len; (void)new_puk; (void)new_puk_len;
    CK_RV rv = login(session, user_type, admin_pin, admin_pin_len);
    if (rv != CKR_OK)
        return rv;
    rv = set_pin(session, admin_pin, admin_pin_len, new_admin_pin, new_admin_pin_len);
    logout(session);
    if (rv == CKR_OK) {
        link_state &= ~LINK_ADMIN_BROKEN;
        set_ulong(&objects[0], ETCKA_IDP_CC_LINK, link_state);
    }
    return rv;
}
