/* Stand-in for the Windows Service Control Manager (advapi32.dll) on Linux: the six functions that
 * Renveren.ServiceControlManager calls. The service database is the folder named by SCM_STUB_DIR,
 * one file a service, named after its internal name, holding name=value lines. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { char path[4096]; } handle; /* the database folder, or a service's file */
typedef struct { const char *description; } service_description;

static handle *open_handle(const char *dir, const char *name)
{
    handle *h = malloc(sizeof *h);
    snprintf(h->path, sizeof h->path, name ? "%s/%s" : "%s", dir, name);
    return h;
}

void *OpenSCManager(const char *machine, const char *database, int access)
{
    const char *dir = getenv("SCM_STUB_DIR");
    return dir ? open_handle(dir, NULL) : NULL;
}

void *CreateService(handle *manager, const char *name, const char *display_name, int desired_access, int type,
                    int start_type, int error_control, const char *binary_path, const char *load_order_group,
                    void *tag_id, const char *dependencies, const char *account, const char *password)
{
    handle *service = open_handle(manager->path, name);
    FILE *f = fopen(service->path, "wx"); /* fails when the service exists */
    if (!f) {
        free(service);
        return NULL;
    }
    fprintf(f, "DisplayName=%s\nBinaryPath=%s\nServiceType=%d\nStartType=%d\nAccount=%s\nDescription=\n",
            display_name, binary_path, type, start_type, account ? account : "LocalSystem");
    fclose(f);
    return service;
}

void *OpenService(handle *manager, const char *name, int desired_access)
{
    handle *service = open_handle(manager->path, name);
    if (access(service->path, F_OK) != 0) {
        free(service);
        return NULL;
    }
    return service;
}

/* Level 1 (SERVICE_CONFIG_DESCRIPTION) only: the Description line of the service's file is rewritten. */
int ChangeServiceConfig2(handle *service, int level, service_description *info)
{
    char lines[8192] = "", line[4096];
    FILE *f;
    if (level != 1 || !(f = fopen(service->path, "r")))
        return 0;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, "Description=", 12) != 0)
            strncat(lines, line, sizeof lines - strlen(lines) - 1);
    fclose(f);
    if (!(f = fopen(service->path, "w")))
        return 0;
    fprintf(f, "%sDescription=%s\n", lines, info->description ? info->description : "");
    fclose(f);
    return 1;
}

int DeleteService(handle *service)
{
    return unlink(service->path) == 0;
}

int CloseServiceHandle(handle *h)
{
    free(h);
    return 1;
}
