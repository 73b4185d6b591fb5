/*
 * STAND-IN: the COM runtime calls of ole32.dll that SimPanel (ClassFactory) and its automation
 * client make, within one process: CoRegisterClassObject keeps a table of class objects, and
 * CoCreateInstance creates objects through the registered class object's IClassFactory.
 * There is no COM between processes here.
 */
#include <stdint.h>
#include <string.h>
#include <pthread.h>

typedef int32_t HRESULT;
typedef uint32_t DWORD;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

typedef struct IUnknown IUnknown;
typedef struct
{
	HRESULT (*QueryInterface)(IUnknown *self, const GUID *riid, void **ppv);
	uint32_t (*AddRef)(IUnknown *self);
	uint32_t (*Release)(IUnknown *self);
	/* IClassFactory goes on */
	HRESULT (*CreateInstance)(IUnknown *self, IUnknown *outer, const GUID *riid, void **ppv);
} Vtbl;
struct IUnknown { const Vtbl *vtbl; };

#define S_OK                ((HRESULT)0)
#define E_POINTER           ((HRESULT)0x80004003)
#define E_OUTOFMEMORY       ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define CO_E_OBJNOTREG      ((HRESULT)0x800401FB)
#define REGCLS_SUSPENDED    4

static const GUID IID_IClassFactory = { 0x00000001, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

#define MAX_CLASSES 64
static struct
{
	GUID clsid;
	IUnknown *object;
	DWORD cookie;
	int suspended;
} classes[MAX_CLASSES];
static DWORD next_cookie = 1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

HRESULT CoRegisterClassObject(const GUID *rclsid, IUnknown *object, DWORD context, DWORD flags, DWORD *cookie)
{
	HRESULT hr = E_OUTOFMEMORY;
	int i;
	if (!rclsid || !object || !cookie)
		return E_POINTER;
	pthread_mutex_lock(&lock);
	for (i = 0; i < MAX_CLASSES; i++)
		if (!classes[i].object)
		{
			object->vtbl->AddRef(object);
			classes[i].clsid = *rclsid;
			classes[i].object = object;
			classes[i].cookie = *cookie = next_cookie++;
			classes[i].suspended = (flags & REGCLS_SUSPENDED) != 0;
			hr = S_OK;
			break;
		}
	pthread_mutex_unlock(&lock);
	return hr;
}

HRESULT CoResumeClassObjects(void)
{
	int i;
	pthread_mutex_lock(&lock);
	for (i = 0; i < MAX_CLASSES; i++)
		classes[i].suspended = 0;
	pthread_mutex_unlock(&lock);
	return S_OK;
}

HRESULT CoRevokeClassObject(DWORD cookie)
{
	IUnknown *object = NULL;
	int i;
	pthread_mutex_lock(&lock);
	for (i = 0; i < MAX_CLASSES; i++)
		if (classes[i].object && classes[i].cookie == cookie)
		{
			object = classes[i].object;
			classes[i].object = NULL;
			break;
		}
	pthread_mutex_unlock(&lock);
	if (!object)
		return CO_E_OBJNOTREG;
	object->vtbl->Release(object);
	return S_OK;
}

HRESULT CoCreateInstance(const GUID *rclsid, IUnknown *outer, DWORD context, const GUID *riid, void **ppv)
{
	IUnknown *object = NULL, *factory = NULL;
	HRESULT hr;
	int i;
	if (!rclsid || !riid || !ppv)
		return E_POINTER;
	*ppv = NULL;
	pthread_mutex_lock(&lock);
	for (i = 0; i < MAX_CLASSES; i++)
		if (classes[i].object && !classes[i].suspended && !memcmp(&classes[i].clsid, rclsid, sizeof(GUID)))
		{
			object = classes[i].object;
			object->vtbl->AddRef(object);
			break;
		}
	pthread_mutex_unlock(&lock);
	if (!object)
		return REGDB_E_CLASSNOTREG;

	/* The class object is asked for its IClassFactory first, and CreateInstance is called there. */
	hr = object->vtbl->QueryInterface(object, &IID_IClassFactory, (void **)&factory);
	object->vtbl->Release(object);
	if (hr != S_OK)
		return hr;
	hr = factory->vtbl->CreateInstance(factory, outer, riid, ppv);
	factory->vtbl->Release(factory);
	return hr;
}
