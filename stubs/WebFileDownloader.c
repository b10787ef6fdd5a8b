/* WebFileDownloader.dll 대역(stand-in): 같은 이름의 공유 라이브러리로 빌드하며 libcurl로 내려받는다.
   한 번에 하나만 내려받는다: 취소된 다운로드가 아직 끝나는 중에 시작한 FileDownload는 그것을 기다린다. */
#include <curl/curl.h>
#include <pthread.h>
#include <stdio.h>

static pthread_mutex_t busy = PTHREAD_MUTEX_INITIALIZER;
static volatile int progress;
static volatile int cancelled;

static int OnProgress(void *data, curl_off_t total, curl_off_t now, curl_off_t uploadTotal, curl_off_t uploadNow)
{
	if(cancelled)
		return 1;
	/* 100은 파일을 다 받은 뒤에만 */
	if(total > 0)
		progress = (int)(now * 99 / total);
	return 0;
}

/* url을 fileName으로 내려받는다: 완료 1, 취소 0, 실패 -1 */
int FileDownload(const char *url, const char *fileName)
{
	CURLcode result = CURLE_FAILED_INIT;
	CURL *curl;
	FILE *file;

	pthread_mutex_lock(&busy);
	cancelled = 0;
	progress = 0;
	file = fopen(fileName, "wb");
	curl = curl_easy_init();
	if(file != NULL && curl != NULL)
	{
		curl_easy_setopt(curl, CURLOPT_URL, url);
		curl_easy_setopt(curl, CURLOPT_WRITEDATA, file);
		curl_easy_setopt(curl, CURLOPT_FOLLOWLOCATION, 1L);
		curl_easy_setopt(curl, CURLOPT_FAILONERROR, 1L);
		curl_easy_setopt(curl, CURLOPT_NOPROGRESS, 0L);
		curl_easy_setopt(curl, CURLOPT_XFERINFOFUNCTION, OnProgress);
		result = curl_easy_perform(curl);
	}
	if(curl != NULL)
		curl_easy_cleanup(curl);
	if(file != NULL && fclose(file) != 0 && result == CURLE_OK)
		result = CURLE_WRITE_ERROR;
	if(result == CURLE_OK)
		progress = 100;
	pthread_mutex_unlock(&busy);
	if(result == CURLE_ABORTED_BY_CALLBACK)
		return 0;
	return result == CURLE_OK ? 1 : -1;
}

/* 현재 다운로드의 진행도(%) */
int GetProgress(void)
{
	return progress;
}

/* 진행 중인 다운로드를 곧 멈춘다. */
void CancelDownload(void)
{
	cancelled = 1;
}
