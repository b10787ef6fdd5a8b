/* kernel32.dll 대역(stand-in): Form1이 부르는 LoadLibrary, GetProcAddress, FreeLibrary를
   dlopen/dlsym/dlclose로 처리한다. Mono는 kernel32.dll을 자기 프로세스에서 찾으므로
   LD_PRELOAD로 먼저 올린다. Form1은 모듈 핸들을 int로 넘기므로 핸들은 작은 번호
   (표에 넣은 dlopen 핸들의 위치 + 1)이다. */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>

#define MAX_MODULES 64

static void *modules[MAX_MODULES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

intptr_t LoadLibrary(const char *fileName)
{
	void *module = dlopen(fileName, RTLD_NOW);
	int i;

	if(module == NULL)
		return 0;
	pthread_mutex_lock(&lock);
	for(i = 0; i < MAX_MODULES && modules[i] != NULL; i++)
		;
	if(i < MAX_MODULES)
		modules[i] = module;
	pthread_mutex_unlock(&lock);
	if(i == MAX_MODULES)
	{
		dlclose(module);
		return 0;
	}
	return i + 1;
}

static void *Module(int handle)
{
	return handle >= 1 && handle <= MAX_MODULES ? modules[handle - 1] : NULL;
}

void *GetProcAddress(int handle, const char *procName)
{
	void *module = Module(handle);

	return module == NULL ? NULL : dlsym(module, procName);
}

int FreeLibrary(int handle)
{
	void *module = Module(handle);

	if(module == NULL)
		return 0;
	modules[handle - 1] = NULL;
	return dlclose(module) == 0;
}
