/*
 * Stand-in for Outlook's MAPI32.DLL and EDKMAPI.DLL, for Mono on Linux: the functions MapiHelp's
 * Module declares and the COM-style objects it calls (session, message store table, message
 * store, message, stream), with the MAPI vtable slot orders. The stores and the messages belong
 * to the Outlook stand-in: it registers its stores and backs each message with callbacks that
 * read and write the Outlook item's fields by property tag (GbMapi* exports below).
 * Built into libmapistub.so and mapped with <dllmap> in MapiHelp.dll.config.
 * On Linux x64/arm64 stdcall and cdecl are the same convention.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint32_t ULONG;

#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define MAPI_E_NO_SUPPORT ((HRESULT)0x80040102)
#define MAPI_E_NOT_FOUND ((HRESULT)0x8004010F)
#define MAPI_E_INVALID_PARAMETER ((HRESULT)0x80070057)
#define MAPI_E_NOT_ENOUGH_MEMORY ((HRESULT)0x8007000E)
#define MAPI_E_NOT_INITIALIZED ((HRESULT)0x80040605)
#define MAPI_E_TABLE_TOO_BIG ((HRESULT)0x80040403)
#define MAPI_E_NO_ACCESS ((HRESULT)0x80070005)
#define MAPI_W_ERRORS_RETURNED ((HRESULT)0x00040380)
#define STG_E_INVALIDFUNCTION ((HRESULT)0x80030001)
#define STG_E_ACCESSDENIED ((HRESULT)0x80030005)

#define PROP_TYPE(tag) ((tag) & 0xFFFF)
#define PROP_ID(tag) ((tag) >> 16)
#define PT_LONG 0x0003
#define PT_BOOLEAN 0x000B
#define PT_ERROR 0x000A
#define PT_STRING8 0x001E
#define PT_UNICODE 0x001F
#define PT_BINARY 0x0102

#define PR_ENTRYID 0x0FFF0102
#define PR_DISPLAY_NAME_W 0x3001001F
#define PR_DEFAULT_STORE 0x3400000B
#define PR_STORE_SUPPORT_MASK 0x340D0003
#define PR_IPM_WASTEBASKET_ENTRYID 0x35E30102
#define PR_MESSAGE_FLAGS 0x0E070003
#define MSGFLAG_READ 0x00000001

#define MAPI_EXTENDED 0x00000020
#define MAPI_MODIFY 0x00000001
#define MAPI_CREATE 0x00000002
#define CLEAR_READ_FLAG 0x00000004
#define BOOKMARK_BEGINNING 0
#define BOOKMARK_CURRENT 1
#define BOOKMARK_END 2

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } IID;
typedef struct { ULONG cb; uint8_t *lpb; } SBinary;
typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;
typedef union {
	int16_t i; int32_t l; ULONG ul; float flt; double dbl; uint16_t b; int64_t li; FILETIME ft;
	char *lpszA; uint16_t *lpszW; SBinary bin; HRESULT err; int32_t x;
} PV;
typedef struct { ULONG ulPropTag; ULONG dwAlignPad; PV Value; } SPropValue;
typedef struct { ULONG cValues; ULONG aulPropTag[1]; } SPropTagArray;
typedef struct { ULONG ulAdrEntryPad; ULONG cValues; SPropValue *lpProps; } SRow;
typedef struct { ULONG cRows; SRow aRow[1]; } SRowSet;
typedef struct { ULONG ulIndex; ULONG ulPropTag; HRESULT scode; } SPropProblem;
typedef struct { ULONG cProblem; SPropProblem aProblem[1]; } SPropProblemArray;
typedef struct { ULONG ulPropTag; ULONG ulOrder; } SSortOrder;
typedef struct { ULONG cSorts; ULONG cCategories; ULONG cExpanded; SSortOrder aSort[1]; } SSortOrderSet;
typedef struct {
	uint16_t *pwcsName; uint32_t type; uint64_t cbSize; FILETIME mtime, ctime, atime;
	uint32_t grfMode, grfLocksSupported; IID clsid; uint32_t grfStateBits, reserved;
} STATSTG;

/* The MAPI interface identifiers (DEFINE_OLEGUID) and IStream's. */
#define OLEGUID(l) { l, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } }
static const IID IID_IUnknown = OLEGUID(0x00000000);
static const IID IID_IStream = OLEGUID(0x0000000C);
static const IID IID_IMAPISession = OLEGUID(0x00020300);
static const IID IID_IMAPITable = OLEGUID(0x00020301);
static const IID IID_IMAPIProp = OLEGUID(0x00020303);
static const IID IID_IMsgStore = OLEGUID(0x00020306);
static const IID IID_IMessage = OLEGUID(0x00020307);

/* Unused slots: every such method answers "not supported" (its arguments are never read, and on
 * these ABIs the caller cleans up the stack). */
typedef HRESULT (*slot_fn)();
static HRESULT no_support() { return MAPI_E_NO_SUPPORT; }

/* ---- MAPI memory: a buffer and the blocks allocated "more" on it are freed together ---- */

typedef struct block { struct block *more; uint64_t pad; } block;

HRESULT MAPIAllocateBuffer(ULONG cbSize, void **lppBuffer)
{
	block *b = calloc(1, sizeof(block) + (cbSize ? cbSize : 1));

	if (b == NULL)
		return MAPI_E_NOT_ENOUGH_MEMORY;
	*lppBuffer = b + 1;
	return S_OK;
}

HRESULT MAPIAllocateMore(ULONG cbSize, void *lpObject, void **lppBuffer)
{
	block *root = (block *)lpObject - 1;
	block *b;

	if (lpObject == NULL)
		return MAPI_E_INVALID_PARAMETER;
	b = calloc(1, sizeof(block) + (cbSize ? cbSize : 1));
	if (b == NULL)
		return MAPI_E_NOT_ENOUGH_MEMORY;
	b->more = root->more;
	root->more = b;
	*lppBuffer = b + 1;
	return S_OK;
}

ULONG MAPIFreeBuffer(void *lpBuffer)
{
	block *b, *next;

	if (lpBuffer == NULL)
		return S_OK;
	for (b = (block *)lpBuffer - 1; b != NULL; b = next) {
		next = b->more;
		free(b);
	}
	return S_OK;
}

static void *dup_more(const void *src, size_t n, void *base)
{
	void *p = NULL;

	if (MAPIAllocateMore((ULONG)n, base, &p) != S_OK)
		return NULL;
	memcpy(p, src, n);
	return p;
}

static size_t wlen(const uint16_t *s)
{
	size_t n = 0;

	while (s[n] != 0)
		n++;
	return n;
}

static int iid_eq(const IID *a, const IID *b)
{
	return memcmp(a, b, sizeof(IID)) == 0;
}

/* ---- common object head: the vtable pointer comes first, as COM requires ---- */

typedef struct object object;
struct object {
	const void *vtbl;
	volatile int32_t refs;
	void (*destroy)(object *self);
	const IID *const *iids;	/* the interfaces this object answers, ending with NULL */
};

static HRESULT obj_QueryInterface(object *self, const IID *riid, void **ppv)
{
	int i;

	if (ppv == NULL)
		return MAPI_E_INVALID_PARAMETER;
	*ppv = NULL;
	if (riid == NULL)
		return MAPI_E_INVALID_PARAMETER;
	for (i = 0; self->iids[i] != NULL; i++) {
		if (iid_eq(riid, self->iids[i])) {
			__atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
			*ppv = self;
			return S_OK;
		}
	}
	return E_NOINTERFACE;
}

static ULONG obj_AddRef(object *self)
{
	return (ULONG)__atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
}

static ULONG obj_Release(object *self)
{
	int32_t n = __atomic_sub_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);

	if (n == 0)
		self->destroy(self);
	return (ULONG)n;
}

static void obj_init(object *o, const void *vtbl, void (*destroy)(object *), const IID *const *iids)
{
	o->vtbl = vtbl;
	o->refs = 1;
	o->destroy = destroy;
	o->iids = iids;
}

/* ---- IMAPIProp's slots, shared by the message store and the message ---- */

typedef struct {
	HRESULT (*QueryInterface)(object *, const IID *, void **);
	ULONG (*AddRef)(object *);
	ULONG (*Release)(object *);
	slot_fn GetLastError;
	HRESULT (*SaveChanges)(object *, ULONG);
	HRESULT (*GetProps)(object *, const SPropTagArray *, ULONG, ULONG *, SPropValue **);
	slot_fn GetPropList;
	HRESULT (*OpenProperty)(object *, ULONG, const IID *, ULONG, ULONG, object **);
	HRESULT (*SetProps)(object *, ULONG, const SPropValue *, SPropProblemArray **);
	slot_fn DeleteProps, CopyTo, CopyProps, GetNamesFromIDs, GetIDsFromNames;
} IMAPIPropVtbl;

/* A property object reads one property into *value, allocating its data "more" on base. */
typedef HRESULT (*get_prop_fn)(object *self, ULONG tag, SPropValue *value, void *base);

static HRESULT get_props(object *self, get_prop_fn get, const SPropTagArray *tags,
	ULONG *lpcValues, SPropValue **lppPropArray)
{
	SPropValue *vals = NULL;
	ULONG i;
	HRESULT hr = S_OK;

	if (tags == NULL || tags->cValues == 0 || lpcValues == NULL || lppPropArray == NULL)
		return MAPI_E_INVALID_PARAMETER;
	if (MAPIAllocateBuffer(tags->cValues * sizeof(SPropValue), (void **)&vals) != S_OK)
		return MAPI_E_NOT_ENOUGH_MEMORY;
	for (i = 0; i < tags->cValues; i++) {
		ULONG tag = tags->aulPropTag[i];
		HRESULT r = get(self, tag, &vals[i], vals);

		vals[i].ulPropTag = tag;
		if (r != S_OK) {
			vals[i].ulPropTag = (tag & 0xFFFF0000) | PT_ERROR;
			vals[i].Value.err = r;
			hr = MAPI_W_ERRORS_RETURNED;
		}
	}
	*lpcValues = tags->cValues;
	*lppPropArray = vals;
	return hr;
}

/* ---- the stores the Outlook stand-in registered ---- */

typedef struct {
	SBinary entryId;
	uint16_t *displayName;
	SBinary wasteBasketId;
	ULONG supportMask;
	int isDefault;
} store_info;

static store_info *stores = NULL;
static int store_count = 0;

static int find_store(ULONG cb, const uint8_t *eid)
{
	int i;

	for (i = 0; i < store_count; i++)
		if (stores[i].entryId.cb == cb && memcmp(stores[i].entryId.lpb, eid, cb) == 0)
			return i;
	return -1;
}

static void set_bin(SBinary *b, const uint8_t *src, ULONG cb)
{
	free(b->lpb);
	b->lpb = malloc(cb ? cb : 1);
	memcpy(b->lpb, src, cb);
	b->cb = cb;
}

/* Registers a store of the Outlook stand-in, or updates the one with the same entry ID. */
int GbMapiRegisterStore(const uint8_t *entryId, ULONG cbEntryId, const uint16_t *displayName,
	const uint8_t *wasteBasketId, ULONG cbWasteBasketId, ULONG supportMask, int isDefault)
{
	int i = find_store(cbEntryId, entryId);
	size_t n;

	if (i < 0) {
		store_info *grown = realloc(stores, (store_count + 1) * sizeof(store_info));

		if (grown == NULL)
			return 0;
		stores = grown;
		i = store_count++;
		memset(&stores[i], 0, sizeof(store_info));
		set_bin(&stores[i].entryId, entryId, cbEntryId);
	}
	free(stores[i].displayName);
	n = displayName ? wlen(displayName) : 0;
	stores[i].displayName = calloc(n + 1, sizeof(uint16_t));
	if (n)
		memcpy(stores[i].displayName, displayName, n * sizeof(uint16_t));
	set_bin(&stores[i].wasteBasketId, wasteBasketId, cbWasteBasketId);
	stores[i].supportMask = supportMask;
	stores[i].isDefault = isDefault;
	return 1;
}

static HRESULT store_value(const store_info *s, ULONG tag, SPropValue *v, void *base)
{
	switch (tag) {
	case PR_ENTRYID:
		v->Value.bin.cb = s->entryId.cb;
		v->Value.bin.lpb = dup_more(s->entryId.lpb, s->entryId.cb, base);
		return S_OK;
	case PR_DISPLAY_NAME_W:
		v->Value.lpszW = dup_more(s->displayName, (wlen(s->displayName) + 1) * sizeof(uint16_t), base);
		return S_OK;
	case PR_DEFAULT_STORE:
		v->Value.b = (uint16_t)(s->isDefault != 0);
		return S_OK;
	case PR_STORE_SUPPORT_MASK:
		v->Value.l = (int32_t)s->supportMask;
		return S_OK;
	case PR_IPM_WASTEBASKET_ENTRYID:
		if (s->wasteBasketId.cb == 0)
			return MAPI_E_NOT_FOUND;
		v->Value.bin.cb = s->wasteBasketId.cb;
		v->Value.bin.lpb = dup_more(s->wasteBasketId.lpb, s->wasteBasketId.cb, base);
		return S_OK;
	default:
		return MAPI_E_NOT_FOUND;
	}
}

/* ---- IMsgStore (IMAPIProp followed by the store's own slots, none of them used) ---- */

typedef struct {
	IMAPIPropVtbl prop;
	slot_fn Advise, Unadvise, CompareEntryIDs, OpenEntry, SetReceiveFolder, GetReceiveFolder,
		GetReceiveFolderTable, StoreLogoff, AbortSubmit, GetOutgoingQueue, SetLockState,
		FinishedMsg, NotifyNewMail;
} IMsgStoreVtbl;

typedef struct { object head; int store; } msgstore;

static HRESULT store_get(object *self, ULONG tag, SPropValue *v, void *base)
{
	int i = ((msgstore *)self)->store;

	return i < store_count ? store_value(&stores[i], tag, v, base) : MAPI_E_NOT_FOUND;
}

static HRESULT store_GetProps(object *self, const SPropTagArray *tags, ULONG flags,
	ULONG *lpcValues, SPropValue **lppPropArray)
{
	return get_props(self, store_get, tags, lpcValues, lppPropArray);
}

static void free_object(object *self)
{
	free(self);
}

static const IMsgStoreVtbl msgstore_vtbl = {
	{ obj_QueryInterface, obj_AddRef, obj_Release, no_support, no_support, store_GetProps,
	  no_support, no_support, no_support, no_support, no_support, no_support, no_support, no_support },
	no_support, no_support, no_support, no_support, no_support, no_support, no_support,
	no_support, no_support, no_support, no_support, no_support, no_support
};
static const IID *const msgstore_iids[] = { &IID_IUnknown, &IID_IMAPIProp, &IID_IMsgStore, NULL };

/* ---- IMAPITable over the message store rows ---- */

typedef struct {
	HRESULT (*QueryInterface)(object *, const IID *, void **);
	ULONG (*AddRef)(object *);
	ULONG (*Release)(object *);
	slot_fn GetLastError, Advise, Unadvise, GetStatus;
	HRESULT (*SetColumns)(object *, const SPropTagArray *, ULONG);
	slot_fn QueryColumns;
	HRESULT (*GetRowCount)(object *, ULONG, ULONG *);
	HRESULT (*SeekRow)(object *, ULONG, int32_t, int32_t *);
	slot_fn SeekRowApprox, QueryPosition, FindRow;
	HRESULT (*Restrict)(object *, const void *, ULONG);
	slot_fn CreateBookmark, FreeBookmark;
	HRESULT (*SortTable)(object *, const SSortOrderSet *, ULONG);
	slot_fn QuerySortOrder;
	HRESULT (*QueryRows)(object *, int32_t, ULONG, SRowSet **);
	slot_fn Abort, ExpandRow, CollapseRow, WaitForCompletion, GetCollapseState, SetCollapseState;
} IMAPITableVtbl;

typedef struct {
	object head;
	int rows;	/* the stores registered when the table was opened */
	int pos;
	SPropTagArray *cols;
} storetable;

static HRESULT table_SetColumns(object *self, const SPropTagArray *cols, ULONG flags)
{
	storetable *t = (storetable *)self;
	size_t n;

	if (cols == NULL || cols->cValues == 0)
		return MAPI_E_INVALID_PARAMETER;
	n = sizeof(ULONG) * (1 + cols->cValues);
	free(t->cols);
	t->cols = malloc(n);
	memcpy(t->cols, cols, n);
	return S_OK;
}

static HRESULT table_GetRowCount(object *self, ULONG flags, ULONG *count)
{
	*count = (ULONG)((storetable *)self)->rows;
	return S_OK;
}

static HRESULT table_SeekRow(object *self, ULONG bookmark, int32_t rowCount, int32_t *sought)
{
	storetable *t = (storetable *)self;
	int from, to;

	if (bookmark == BOOKMARK_BEGINNING)
		from = 0;
	else if (bookmark == BOOKMARK_CURRENT)
		from = t->pos;
	else if (bookmark == BOOKMARK_END)
		from = t->rows;
	else
		return MAPI_E_INVALID_PARAMETER;
	to = from + rowCount;
	if (to < 0)
		to = 0;
	if (to > t->rows)
		to = t->rows;
	t->pos = to;
	if (sought)
		*sought = to - from;
	return S_OK;
}

static HRESULT table_Restrict(object *self, const void *restriction, ULONG flags)
{
	return restriction == NULL ? S_OK : MAPI_E_NO_SUPPORT;
}

static HRESULT table_SortTable(object *self, const SSortOrderSet *sort, ULONG flags)
{
	return sort == NULL || sort->cSorts == 0 ? S_OK : MAPI_E_NO_SUPPORT;
}

static const ULONG default_store_cols[] = { 4, PR_ENTRYID, PR_DISPLAY_NAME_W, PR_DEFAULT_STORE, PR_STORE_SUPPORT_MASK };

static HRESULT table_QueryRows(object *self, int32_t rowCount, ULONG flags, SRowSet **lppRows)
{
	storetable *t = (storetable *)self;
	const SPropTagArray *cols = t->cols ? t->cols : (const SPropTagArray *)default_store_cols;
	SRowSet *set = NULL;
	int n, i;

	if (lppRows == NULL || rowCount < 0)
		return MAPI_E_INVALID_PARAMETER;
	n = t->rows - t->pos;
	if (n > rowCount)
		n = rowCount;
	if (MAPIAllocateBuffer(sizeof(ULONG) * 2 + (n ? n : 1) * sizeof(SRow), (void **)&set) != S_OK)
		return MAPI_E_NOT_ENOUGH_MEMORY;
	set->cRows = (ULONG)n;
	for (i = 0; i < n; i++) {
		const store_info *s = &stores[t->pos + i];
		SPropValue *props = NULL;
		ULONG c;

		/* each row's properties are a buffer of their own, as FreeProws expects */
		MAPIAllocateBuffer(cols->cValues * sizeof(SPropValue), (void **)&props);
		for (c = 0; c < cols->cValues; c++) {
			ULONG tag = cols->aulPropTag[c];

			props[c].ulPropTag = tag;
			if (store_value(s, tag, &props[c], props) != S_OK) {
				props[c].ulPropTag = (tag & 0xFFFF0000) | PT_ERROR;
				props[c].Value.err = MAPI_E_NOT_FOUND;
			}
		}
		set->aRow[i].cValues = cols->cValues;
		set->aRow[i].lpProps = props;
	}
	if (!(flags & 1))	/* TBL_NOADVANCE */
		t->pos += n;
	*lppRows = set;
	return S_OK;
}

static HRESULT table_ok() { return S_OK; }

static void table_destroy(object *self)
{
	free(((storetable *)self)->cols);
	free(self);
}

static const IMAPITableVtbl storetable_vtbl = {
	obj_QueryInterface, obj_AddRef, obj_Release, no_support, no_support, no_support, no_support,
	table_SetColumns, no_support, table_GetRowCount, table_SeekRow, no_support, no_support,
	no_support, table_Restrict, no_support, no_support, table_SortTable, no_support,
	table_QueryRows, table_ok, no_support, no_support, table_ok, no_support, no_support
};
static const IID *const table_iids[] = { &IID_IUnknown, &IID_IMAPITable, NULL };

/* ---- IMAPISession ---- */

typedef struct {
	HRESULT (*QueryInterface)(object *, const IID *, void **);
	ULONG (*AddRef)(object *);
	ULONG (*Release)(object *);
	slot_fn GetLastError;
	HRESULT (*GetMsgStoresTable)(object *, ULONG, object **);
	HRESULT (*OpenMsgStore)(object *, uintptr_t, ULONG, const uint8_t *, const IID *, ULONG, object **);
	slot_fn OpenAddressBook, OpenProfileSection, GetStatusTable, OpenEntry, CompareEntryIDs,
		Advise, Unadvise, MessageOptions, QueryDefaultMessageOpt, EnumAdrTypes, QueryIdentity;
	HRESULT (*Logoff)(object *, uintptr_t, ULONG, ULONG);
	slot_fn SetDefaultStore, AdminServices, ShowForm, PrepareForm;
} IMAPISessionVtbl;

static int initialized = 0;

static HRESULT session_GetMsgStoresTable(object *self, ULONG flags, object **lppTable)
{
	storetable *t;

	if (lppTable == NULL)
		return MAPI_E_INVALID_PARAMETER;
	t = calloc(1, sizeof(storetable));
	if (t == NULL)
		return MAPI_E_NOT_ENOUGH_MEMORY;
	obj_init(&t->head, &storetable_vtbl, table_destroy, table_iids);
	t->rows = store_count;
	*lppTable = &t->head;
	return S_OK;
}

static HRESULT session_OpenMsgStore(object *self, uintptr_t ulUIParam, ULONG cbEntryID,
	const uint8_t *lpEntryID, const IID *lpInterface, ULONG flags, object **lppMDB)
{
	msgstore *m;
	int i;

	if (lpEntryID == NULL || lppMDB == NULL)
		return MAPI_E_INVALID_PARAMETER;
	if (lpInterface != NULL && !iid_eq(lpInterface, &IID_IMsgStore) && !iid_eq(lpInterface, &IID_IMAPIProp))
		return E_NOINTERFACE;
	i = find_store(cbEntryID, lpEntryID);
	if (i < 0)
		return MAPI_E_NOT_FOUND;
	m = calloc(1, sizeof(msgstore));
	if (m == NULL)
		return MAPI_E_NOT_ENOUGH_MEMORY;
	obj_init(&m->head, &msgstore_vtbl, free_object, msgstore_iids);
	m->store = i;
	*lppMDB = &m->head;
	return S_OK;
}

static HRESULT session_Logoff(object *self, uintptr_t ulUIParam, ULONG flags, ULONG reserved)
{
	return S_OK;
}

static const IMAPISessionVtbl session_vtbl = {
	obj_QueryInterface, obj_AddRef, obj_Release, no_support, session_GetMsgStoresTable,
	session_OpenMsgStore, no_support, no_support, no_support, no_support, no_support, no_support,
	no_support, no_support, no_support, no_support, no_support, session_Logoff, no_support,
	no_support, no_support, no_support
};
static const IID *const session_iids[] = { &IID_IUnknown, &IID_IMAPISession, NULL };

HRESULT MAPIInitialize(void *lpMapiInit)
{
	__atomic_add_fetch(&initialized, 1, __ATOMIC_SEQ_CST);
	return S_OK;
}

void MAPIUninitialize(void)
{
	if (__atomic_load_n(&initialized, __ATOMIC_SEQ_CST) > 0)
		__atomic_sub_fetch(&initialized, 1, __ATOMIC_SEQ_CST);
}

/* There is one profile, the Outlook stand-in's, so the profile name and password are not read. */
HRESULT MAPILogonEx(uintptr_t ulUIParam, const char *lpszProfileName, const char *lpszPassword,
	ULONG flFlags, object **lppSession)
{
	object *s;

	if (__atomic_load_n(&initialized, __ATOMIC_SEQ_CST) == 0)
		return MAPI_E_NOT_INITIALIZED;
	if (lppSession == NULL || !(flFlags & MAPI_EXTENDED))
		return MAPI_E_INVALID_PARAMETER;
	s = calloc(1, sizeof(object));
	if (s == NULL)
		return MAPI_E_NOT_ENOUGH_MEMORY;
	obj_init(s, &session_vtbl, free_object, session_iids);
	*lppSession = s;
	return S_OK;
}

/* ---- IStream over memory; a writable one hands its bytes to its owner on Commit ---- */

typedef struct {
	HRESULT (*QueryInterface)(object *, const IID *, void **);
	ULONG (*AddRef)(object *);
	ULONG (*Release)(object *);
	HRESULT (*Read)(object *, void *, ULONG, ULONG *);
	HRESULT (*Write)(object *, const void *, ULONG, ULONG *);
	HRESULT (*Seek)(object *, int64_t, ULONG, uint64_t *);
	HRESULT (*SetSize)(object *, uint64_t);
	slot_fn CopyTo;
	HRESULT (*Commit)(object *, ULONG);
	slot_fn Revert, LockRegion, UnlockRegion;
	HRESULT (*Stat)(object *, STATSTG *, ULONG);
	slot_fn Clone;
} IStreamVtbl;

typedef struct memstream memstream;
struct memstream {
	object head;
	uint8_t *data;
	size_t size, cap, pos;
	int writable;
	object *owner;	/* kept alive while the stream lives */
	ULONG ownerTag;
	HRESULT (*commit)(memstream *self);
};

static HRESULT stream_Read(object *self, void *pv, ULONG cb, ULONG *pcbRead)
{
	memstream *s = (memstream *)self;
	size_t n = s->pos < s->size ? s->size - s->pos : 0;

	if (n > cb)
		n = cb;
	memcpy(pv, s->data + s->pos, n);
	s->pos += n;
	if (pcbRead)
		*pcbRead = (ULONG)n;
	return S_OK;
}

static HRESULT stream_grow(memstream *s, size_t size)
{
	if (size > s->cap) {
		size_t cap = s->cap ? s->cap : 256;
		uint8_t *p;

		while (cap < size)
			cap *= 2;
		p = realloc(s->data, cap);
		if (p == NULL)
			return MAPI_E_NOT_ENOUGH_MEMORY;
		s->data = p;
		s->cap = cap;
	}
	if (size > s->size)
		memset(s->data + s->size, 0, size - s->size);
	s->size = size;
	return S_OK;
}

static HRESULT stream_Write(object *self, const void *pv, ULONG cb, ULONG *pcbWritten)
{
	memstream *s = (memstream *)self;

	if (!s->writable)
		return STG_E_ACCESSDENIED;
	if (s->pos + cb > s->size && stream_grow(s, s->pos + cb) != S_OK)
		return MAPI_E_NOT_ENOUGH_MEMORY;
	memcpy(s->data + s->pos, pv, cb);
	s->pos += cb;
	if (pcbWritten)
		*pcbWritten = cb;
	return S_OK;
}

static HRESULT stream_Seek(object *self, int64_t move, ULONG origin, uint64_t *newPos)
{
	memstream *s = (memstream *)self;
	int64_t base = origin == 0 ? 0 : origin == 1 ? (int64_t)s->pos : origin == 2 ? (int64_t)s->size : -1;

	if (base < 0 || base + move < 0)
		return STG_E_INVALIDFUNCTION;
	s->pos = (size_t)(base + move);
	if (newPos)
		*newPos = s->pos;
	return S_OK;
}

static HRESULT stream_SetSize(object *self, uint64_t size)
{
	memstream *s = (memstream *)self;

	if (!s->writable)
		return STG_E_ACCESSDENIED;
	return stream_grow(s, (size_t)size);
}

static HRESULT stream_Commit(object *self, ULONG flags)
{
	memstream *s = (memstream *)self;

	return s->commit ? s->commit(s) : S_OK;
}

static HRESULT stream_Stat(object *self, STATSTG *st, ULONG flags)
{
	memstream *s = (memstream *)self;

	if (st == NULL)
		return MAPI_E_INVALID_PARAMETER;
	memset(st, 0, sizeof(STATSTG));
	st->type = 2;	/* STGTY_STREAM */
	st->cbSize = s->size;
	st->grfMode = s->writable ? 2 : 0;	/* STGM_READWRITE or STGM_READ */
	return S_OK;
}

static void stream_destroy(object *self)
{
	memstream *s = (memstream *)self;

	if (s->owner)
		obj_Release(s->owner);
	free(s->data);
	free(s);
}

static const IStreamVtbl stream_vtbl = {
	obj_QueryInterface, obj_AddRef, obj_Release, stream_Read, stream_Write, stream_Seek,
	stream_SetSize, no_support, stream_Commit, no_support, no_support, no_support, stream_Stat,
	no_support
};
static const IID *const stream_iids[] = { &IID_IUnknown, &IID_IStream, NULL };

static memstream *new_stream(const void *data, size_t size, int writable)
{
	memstream *s = calloc(1, sizeof(memstream));

	if (s == NULL)
		return NULL;
	obj_init(&s->head, &stream_vtbl, stream_destroy, stream_iids);
	s->writable = writable;
	if (stream_grow(s, size) != S_OK) {
		free(s);
		return NULL;
	}
	if (size)
		memcpy(s->data, data, size);
	return s;
}

/* ---- IMessage bound to an Outlook stand-in item through the managed callbacks ---- */

typedef HRESULT (*gb_get_prop)(int64_t key, ULONG tag, SPropValue *value, void *base);
typedef HRESULT (*gb_set_prop)(int64_t key, const SPropValue *value);
typedef HRESULT (*gb_save)(int64_t key);
typedef void (*gb_release)(int64_t key);

static gb_get_prop cb_get;
static gb_set_prop cb_set;
static gb_save cb_save;
static gb_release cb_release;

/* Sets the callbacks that read and write the Outlook items' fields (kept alive by the caller). */
void GbMapiSetMessageCallbacks(gb_get_prop get, gb_set_prop set, gb_save save, gb_release release)
{
	cb_get = get;
	cb_set = set;
	cb_save = save;
	cb_release = release;
}

typedef struct {
	IMAPIPropVtbl prop;
	slot_fn GetAttachmentTable, OpenAttach, CreateAttach, DeleteAttach, GetRecipientTable,
		ModifyRecipients, SubmitMessage;
	HRESULT (*SetReadFlag)(object *, ULONG);
} IMessageVtbl;

typedef struct { object head; int64_t key; } message;

static HRESULT message_get(object *self, ULONG tag, SPropValue *v, void *base)
{
	return cb_get(((message *)self)->key, tag, v, base);
}

static HRESULT message_GetProps(object *self, const SPropTagArray *tags, ULONG flags,
	ULONG *lpcValues, SPropValue **lppPropArray)
{
	return get_props(self, message_get, tags, lpcValues, lppPropArray);
}

static HRESULT message_SetProps(object *self, ULONG cValues, const SPropValue *props,
	SPropProblemArray **lppProblems)
{
	SPropProblemArray *problems = NULL;
	ULONG i;

	if (props == NULL && cValues)
		return MAPI_E_INVALID_PARAMETER;
	if (lppProblems)
		*lppProblems = NULL;
	for (i = 0; i < cValues; i++) {
		HRESULT r = cb_set(((message *)self)->key, &props[i]);

		if (r == S_OK || lppProblems == NULL)
			continue;
		if (problems == NULL) {
			if (MAPIAllocateBuffer(sizeof(ULONG) + cValues * sizeof(SPropProblem), (void **)&problems) != S_OK)
				return MAPI_E_NOT_ENOUGH_MEMORY;
			problems->cProblem = 0;
		}
		problems->aProblem[problems->cProblem].ulIndex = i;
		problems->aProblem[problems->cProblem].ulPropTag = props[i].ulPropTag;
		problems->aProblem[problems->cProblem].scode = r;
		problems->cProblem++;
	}
	if (lppProblems)
		*lppProblems = problems;
	return S_OK;
}

static HRESULT message_SaveChanges(object *self, ULONG flags)
{
	return cb_save(((message *)self)->key);
}

static HRESULT message_commit(memstream *s)
{
	SPropValue v;
	HRESULT hr;

	memset(&v, 0, sizeof(v));
	v.ulPropTag = s->ownerTag;
	if (PROP_TYPE(s->ownerTag) == PT_BINARY) {
		v.Value.bin.cb = (ULONG)s->size;
		v.Value.bin.lpb = s->data;
		return message_SetProps(s->owner, 1, &v, NULL);
	}
	/* a string property's stream holds the characters without the terminator */
	if (stream_grow(s, s->size + 2) != S_OK)
		return MAPI_E_NOT_ENOUGH_MEMORY;
	s->size -= 2;
	v.Value.lpszA = (char *)s->data;
	hr = message_SetProps(s->owner, 1, &v, NULL);
	return hr;
}

/* Opens a property as a stream: a binary's bytes, or a string's characters. */
static HRESULT message_OpenProperty(object *self, ULONG tag, const IID *iid, ULONG options,
	ULONG flags, object **lppUnk)
{
	SPropValue *v = NULL;
	const void *data = NULL;
	size_t size = 0;
	memstream *s;
	HRESULT hr;
	ULONG type = PROP_TYPE(tag);

	if (iid == NULL || lppUnk == NULL)
		return MAPI_E_INVALID_PARAMETER;
	if (!iid_eq(iid, &IID_IStream))
		return MAPI_E_NO_SUPPORT;
	if (type != PT_BINARY && type != PT_STRING8 && type != PT_UNICODE)
		return MAPI_E_NO_SUPPORT;
	if (MAPIAllocateBuffer(sizeof(SPropValue), (void **)&v) != S_OK)
		return MAPI_E_NOT_ENOUGH_MEMORY;
	v->ulPropTag = tag;
	hr = message_get(self, tag, v, v);
	if (hr == S_OK) {
		if (type == PT_BINARY) {
			data = v->Value.bin.lpb;
			size = v->Value.bin.cb;
		} else if (type == PT_UNICODE) {
			data = v->Value.lpszW;
			size = wlen(v->Value.lpszW) * sizeof(uint16_t);
		} else {
			data = v->Value.lpszA;
			size = strlen(v->Value.lpszA);
		}
	} else if (!(flags & MAPI_CREATE)) {
		MAPIFreeBuffer(v);
		return hr;
	}
	s = new_stream(data, (flags & MAPI_CREATE) ? 0 : size, (flags & (MAPI_MODIFY | MAPI_CREATE)) != 0);
	MAPIFreeBuffer(v);
	if (s == NULL)
		return MAPI_E_NOT_ENOUGH_MEMORY;
	if (s->writable) {
		obj_AddRef(self);
		s->owner = self;
		s->ownerTag = tag;
		s->commit = message_commit;
	}
	*lppUnk = &s->head;
	return S_OK;
}

/* Sets or clears MSGFLAG_READ in PR_MESSAGE_FLAGS. */
static HRESULT message_SetReadFlag(object *self, ULONG flags)
{
	SPropValue v;
	HRESULT hr;

	memset(&v, 0, sizeof(v));
	v.ulPropTag = PR_MESSAGE_FLAGS;
	hr = message_get(self, PR_MESSAGE_FLAGS, &v, NULL);
	if (hr != S_OK)
		return hr;
	if (flags & CLEAR_READ_FLAG)
		v.Value.l &= ~MSGFLAG_READ;
	else
		v.Value.l |= MSGFLAG_READ;
	return cb_set(((message *)self)->key, &v);
}

static void message_destroy(object *self)
{
	cb_release(((message *)self)->key);
	free(self);
}

static const IMessageVtbl message_vtbl = {
	{ obj_QueryInterface, obj_AddRef, obj_Release, no_support, message_SaveChanges,
	  message_GetProps, no_support, message_OpenProperty, message_SetProps, no_support,
	  no_support, no_support, no_support, no_support },
	no_support, no_support, no_support, no_support, no_support, no_support, no_support,
	message_SetReadFlag
};
static const IID *const message_iids[] = { &IID_IUnknown, &IID_IMAPIProp, &IID_IMessage, NULL };

/* Creates the message for the Outlook item known by key (one reference, owned by the caller). */
object *GbMapiCreateMessage(int64_t key)
{
	message *m;

	if (cb_get == NULL)
		return NULL;
	m = calloc(1, sizeof(message));
	if (m == NULL)
		return NULL;
	obj_init(&m->head, &message_vtbl, message_destroy, message_iids);
	m->key = key;
	return &m->head;
}

/* ---- MAPI utility functions ---- */

HRESULT HrGetOneProp(object *lpMapiProp, ULONG ulPropTag, SPropValue **lppProp)
{
	const IMAPIPropVtbl *vt;
	SPropTagArray tags;
	SPropValue *vals = NULL;
	ULONG count = 0;
	HRESULT hr;

	if (lpMapiProp == NULL || lppProp == NULL)
		return MAPI_E_INVALID_PARAMETER;
	vt = lpMapiProp->vtbl;
	tags.cValues = 1;
	tags.aulPropTag[0] = ulPropTag;
	hr = vt->GetProps(lpMapiProp, &tags, 0, &count, &vals);
	if (hr < 0)
		return hr;
	if (PROP_TYPE(vals[0].ulPropTag) == PT_ERROR) {
		hr = vals[0].Value.err;
		MAPIFreeBuffer(vals);
		return hr;
	}
	*lppProp = vals;
	return S_OK;
}

void FreeProws(SRowSet *prows)
{
	ULONG i;

	if (prows == NULL)
		return;
	for (i = 0; i < prows->cRows; i++)
		MAPIFreeBuffer(prows->aRow[i].lpProps);
	MAPIFreeBuffer(prows);
}

HRESULT HrQueryAllRows(object *table, const SPropTagArray *columns, const void *restriction,
	const SSortOrderSet *sortOrder, int32_t crowsMax, SRowSet **lppRows)
{
	const IMAPITableVtbl *vt;
	ULONG count = 0;
	HRESULT hr;

	if (table == NULL || lppRows == NULL)
		return MAPI_E_INVALID_PARAMETER;
	vt = table->vtbl;
	if (columns && (hr = vt->SetColumns(table, columns, 0)) < 0)
		return hr;
	if (restriction && (hr = vt->Restrict(table, restriction, 0)) < 0)
		return hr;
	if (sortOrder && (hr = vt->SortTable(table, sortOrder, 0)) < 0)
		return hr;
	if ((hr = vt->SeekRow(table, BOOKMARK_BEGINNING, 0, NULL)) < 0)
		return hr;
	if ((hr = vt->GetRowCount(table, 0, &count)) < 0)
		return hr;
	if (crowsMax > 0 && count > (ULONG)crowsMax)
		return MAPI_E_TABLE_TOO_BIG;
	return vt->QueryRows(table, (int32_t)count, 0, lppRows);
}

/* ---- EDKMAPI's C++ allocation functions ---- */

void *new(ULONG size)
{
	return malloc(size ? size : 1);
}

void delete(void *p)
{
	free(p);
}
