/*==============================================================================
 *=
 *=  Stand-in for the native HsDownloadDll library, which can't be had here: a
 *=  small working replacement on libcurl that really downloads, with the five
 *=  calls that HsDownloadDllCs/src/HsDownload.cs imports.
 *=
 *============================================================================*/

#include <stdio.h>
#include <string.h>
#include <curl/curl.h>

#define HSDW_RC_OK 0
#define HSDW_RC_INPROG -1
#define HSDW_RC_NOINIT -2
#define HSDW_RC_NOSESSION -3
#define HSDW_RC_FILE -4
#define HSDW_RC_FAILED -5

#define MAX_SESSIONS 16
#define STATUS_SIZE 256

typedef struct
{
    CURLM *multi;
    CURL *easy;
    FILE *file;
    int rc;
    char error[CURL_ERROR_SIZE];
} session_t;

static session_t sessions[MAX_SESSIONS];
static int initialised;

static session_t *find_session(int session_id)
{
    if(session_id < 0 || session_id >= MAX_SESSIONS || !sessions[session_id].easy)
        return NULL;
    return &sessions[session_id];
}

int HsDownloadDllInitCs(int reserved)
{
    if(!initialised && curl_global_init(CURL_GLOBAL_DEFAULT) != CURLE_OK)
        return HSDW_RC_NOINIT;
    initialised = 1;
    return HSDW_RC_OK;
}

/* flags is taken and left uninterpreted. */
int HsDownloadDllOpenCs(const char *url, const char *local_path, int flags, const char *auth_user, const char *auth_pass)
{
    int session_id = 0;
    session_t *s;

    if(!initialised)
        return HSDW_RC_NOINIT;
    while(session_id < MAX_SESSIONS && sessions[session_id].easy)
        session_id++;
    if(session_id == MAX_SESSIONS)
        return HSDW_RC_NOSESSION;
    s = &sessions[session_id];
    if(!(s->file = fopen(local_path, "wb")))
        return HSDW_RC_FILE;

    s->rc = HSDW_RC_INPROG;
    s->error[0] = 0;
    s->easy = curl_easy_init();
    s->multi = curl_multi_init();
    curl_easy_setopt(s->easy, CURLOPT_URL, url);
    curl_easy_setopt(s->easy, CURLOPT_WRITEDATA, s->file);
    curl_easy_setopt(s->easy, CURLOPT_USERNAME, auth_user);
    curl_easy_setopt(s->easy, CURLOPT_PASSWORD, auth_pass);
    curl_easy_setopt(s->easy, CURLOPT_FAILONERROR, 1L);
    curl_easy_setopt(s->easy, CURLOPT_ERRORBUFFER, s->error);
    curl_multi_add_handle(s->multi, s->easy);
    return session_id;
}

int HsDownloadDllCloseCs(int session_id)
{
    session_t *s = find_session(session_id);

    if(!s)
        return HSDW_RC_NOSESSION;
    curl_multi_remove_handle(s->multi, s->easy);
    curl_easy_cleanup(s->easy);
    curl_multi_cleanup(s->multi);
    if(s->file)
        fclose(s->file);
    memset(s, 0, sizeof *s);
    return HSDW_RC_OK;
}

int HsDownloadDllCleanupCs(int reserved)
{
    int session_id;

    for(session_id = 0; session_id < MAX_SESSIONS; session_id++)
        HsDownloadDllCloseCs(session_id);
    if(initialised)
        curl_global_cleanup();
    initialised = 0;
    return HSDW_RC_OK;
}

/* Moves the transfer on, waiting up to 100 ms for data, and writes its status into status_str. */
int HsDownloadDllStatusCs(int session_id, char *status_str)
{
    session_t *s = find_session(session_id);
    curl_off_t received = 0, total = -1;
    CURLMsg *msg;
    int left;

    if(!s)
    {
        snprintf(status_str, STATUS_SIZE, "unknown session %d", session_id);
        return HSDW_RC_NOSESSION;
    }
    if(s->rc == HSDW_RC_INPROG)
    {
        curl_multi_poll(s->multi, NULL, 0, 100, NULL);
        curl_multi_perform(s->multi, &left);
        while((msg = curl_multi_info_read(s->multi, &left)))
        {
            if(msg->msg != CURLMSG_DONE)
                continue;
            s->rc = (msg->data.result == CURLE_OK) ? HSDW_RC_OK : HSDW_RC_FAILED;
            if(!s->error[0])
                snprintf(s->error, sizeof s->error, "%s", curl_easy_strerror(msg->data.result));
            fclose(s->file);
            s->file = NULL;
        }
    }
    if(s->rc == HSDW_RC_FAILED)
    {
        snprintf(status_str, STATUS_SIZE, "%s", s->error);
        return s->rc;
    }
    curl_easy_getinfo(s->easy, CURLINFO_SIZE_DOWNLOAD_T, &received);
    curl_easy_getinfo(s->easy, CURLINFO_CONTENT_LENGTH_DOWNLOAD_T, &total);
    if(total >= 0)
        snprintf(status_str, STATUS_SIZE, "%" CURL_FORMAT_CURL_OFF_T " of %" CURL_FORMAT_CURL_OFF_T " bytes", received, total);
    else
        snprintf(status_str, STATUS_SIZE, "%" CURL_FORMAT_CURL_OFF_T " bytes", received);
    return s->rc;
}
