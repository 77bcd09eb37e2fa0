/* Stand-in for the FlexLm1114Native / FlexLm1110Native checkout libraries, built on the refusing licence client stand-in. */
#include <stdlib.h>
#include <stdio.h>
#include <string.h>

typedef struct flc_job flc_job;
int flc_new_job(const char *license, int ignore_env, int use_cache, flc_job **job);
void flc_free_job(flc_job *job);
int flc_checkout(flc_job *job, const char *feature, const char *version, int count);
int flc_checkin(flc_job *job, const char *feature);
int flc_feature_count(flc_job *job, const char *feature, const char *version, int *count, char **expiry);
const char *flc_errstring(flc_job *job);

int CheckoutLicense(const char *licFile, const char *feature, float version, char **error)
{
    flc_job *job;
    char ver[32];
    snprintf(ver, sizeof ver, "%.1f", version);
    if (flc_new_job(licFile, 0, 1, &job)) return 0;
    int ok = flc_checkout(job, feature, ver, 1) == 0;
    if (!ok && error) *error = strdup(flc_errstring(job));
    flc_free_job(job);
    return ok;
}

int CheckinLicense(const char *licFile, const char *feature)
{
    flc_job *job;
    if (flc_new_job(licFile, 0, 1, &job)) return 0;
    int ok = flc_checkin(job, feature) == 0;
    flc_free_job(job);
    return ok;
}

int GetFeatureUserCount(const char *licFile, const char *feature, int version)
{
    flc_job *job;
    char ver[32], *expiry = NULL;
    int count = 0;
    snprintf(ver, sizeof ver, "%d.0", version);
    if (flc_new_job(licFile, 0, 1, &job)) return 0;
    int ok = flc_feature_count(job, feature, ver, &count, &expiry) == 0 && count > 0;
    free(expiry);
    flc_free_job(job);
    return ok;
}

void FreeBuffer(void *buffer) { free(buffer); }
