/* Заместител на kernel32.dll под Mono (Linux): AttachConsole и снимката на процесите на Toolhelp
 * (CreateToolhelp32Snapshot, Process32FirstW/NextW, CloseHandle), четена от /proc.
 * В Windows родителят в снимката остава първият, дори след като той излезе; тук една нишка
 * помни първия видян родител на всеки процес — от събитията fork на ядрото (proc connector,
 * нужен е root), иначе като обхожда /proc — така че осиротелите деца на стартера пак се броят
 * за негови. Собствените стандартни потоци вече са на конзолата. */
#include <dirent.h>
#include <linux/cn_proc.h>
#include <linux/connector.h>
#include <linux/netlink.h>
#include <sys/socket.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    uint32_t dwSize, cntUsage, th32ProcessID;
    uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    uint16_t szExeFile[260];
} PROCESSENTRY32W;

typedef struct { int pid, ppid; unsigned long long start; char name[64]; } proc_t;
typedef struct { int n, i; proc_t *p; } snap_t;

static proc_t *seen; static int nseen, capseen;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

static int read_stat(int pid, proc_t *p)
{
    char path[64], buf[1024];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *l = strchr(buf, '('), *r = strrchr(buf, ')');
    if (!l || !r) return 0;
    p->pid = pid;
    snprintf(p->name, sizeof p->name, "%.*s", (int)(r - l - 1), l + 1);
    char state; int ppid; unsigned long long start = 0;
    /* после ')' : state ppid pgrp session tty tpgid flags minflt cminflt majflt cmajflt utime stime
       cutime cstime priority nice threads itrealvalue starttime */
    if (sscanf(r + 2, "%c %d %*d %*d %*d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d %*d %*d %*d %*d %llu",
               &state, &ppid, &start) < 3 || state == 'Z') return 0;
    p->ppid = ppid; p->start = start;
    return 1;
}

/* Първият видян родител на процеса; нов процес със същия pid (друго време на старт) се записва
 * наново. Записът от fork е без време на старт (0) и го получава при първото обхождане. */
static int remember(proc_t *p)
{
    for (int i = 0; i < nseen; i++)
        if (seen[i].pid == p->pid) {
            if (!seen[i].start) seen[i].start = p->start;
            else if (seen[i].start != p->start) seen[i] = *p;
            return seen[i].ppid;
        }
    if (nseen == capseen) { capseen = capseen ? capseen * 2 : 256; seen = realloc(seen, capseen * sizeof *seen); }
    seen[nseen++] = *p;
    return p->ppid;
}

static int scan(proc_t **out)
{
    DIR *d = opendir("/proc");
    int n = 0, cap = 256;
    proc_t *ps = out ? malloc(cap * sizeof *ps) : NULL;
    struct dirent *e;
    pthread_mutex_lock(&mu);
    while (d && (e = readdir(d))) {
        int pid = atoi(e->d_name);
        proc_t p;
        if (pid <= 0 || !read_stat(pid, &p)) continue;
        p.ppid = remember(&p);
        if (!out) continue;
        if (n == cap) { cap *= 2; ps = realloc(ps, cap * sizeof *ps); }
        ps[n++] = p;
    }
    pthread_mutex_unlock(&mu);
    if (d) closedir(d);
    if (out) *out = ps;
    return n;
}

static void *poll_proc(void *arg)
{
    (void)arg;
    for (;;) { scan(NULL); usleep(10000); }
    return NULL;
}

static void *fork_events(void *arg)
{
    int s = (int)(intptr_t)arg;
    char buf[4096];
    for (;;) {
        int n = recv(s, buf, sizeof buf, 0);
        if (n <= 0) continue;
        for (struct nlmsghdr *h = (struct nlmsghdr *)buf; NLMSG_OK(h, (unsigned)n); h = NLMSG_NEXT(h, n)) {
            struct proc_event *ev = (struct proc_event *)((struct cn_msg *)NLMSG_DATA(h))->data;
            if (ev->what != PROC_EVENT_FORK || ev->event_data.fork.child_pid != ev->event_data.fork.child_tgid) continue;
            proc_t p = { ev->event_data.fork.child_tgid, ev->event_data.fork.parent_tgid, 0, "" };
            pthread_mutex_lock(&mu);
            remember(&p);
            pthread_mutex_unlock(&mu);
        }
    }
    return NULL;
}

static int listen_forks(void)
{
    int s = socket(PF_NETLINK, SOCK_DGRAM, NETLINK_CONNECTOR);
    struct sockaddr_nl a = { .nl_family = AF_NETLINK, .nl_groups = CN_IDX_PROC, .nl_pid = 0 };
    struct __attribute__((packed)) { struct nlmsghdr h; struct cn_msg c; enum proc_cn_mcast_op op; } m = {
        .h = { .nlmsg_len = sizeof m, .nlmsg_type = NLMSG_DONE },
        .c = { .id = { CN_IDX_PROC, CN_VAL_PROC }, .len = sizeof(enum proc_cn_mcast_op) }, .op = PROC_CN_MCAST_LISTEN };
    if (s < 0) return -1;
    if (bind(s, (struct sockaddr *)&a, sizeof a) < 0 || send(s, &m, sizeof m, 0) < 0) { close(s); return -1; }
    return s;
}

__attribute__((constructor)) static void start_watch(void)
{
    pthread_t t;
    int s = listen_forks();
    if (pthread_create(&t, NULL, s >= 0 ? fork_events : poll_proc, (void *)(intptr_t)s) == 0) pthread_detach(t);
    scan(NULL);
}

int AttachConsole(int pid) { (void)pid; return 1; }

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    (void)flags; (void)pid;
    snap_t *s = calloc(1, sizeof *s);
    s->n = scan(&s->p);
    return s;
}

static int next(snap_t *s, PROCESSENTRY32W *e)
{
    if (!s || s->i >= s->n) return 0;
    proc_t *p = &s->p[s->i++];
    memset(e->szExeFile, 0, sizeof e->szExeFile);
    e->th32ProcessID = p->pid;
    e->th32ParentProcessID = p->ppid;
    e->cntThreads = 1;
    for (int i = 0; p->name[i] && i < 259; i++) e->szExeFile[i] = (unsigned char)p->name[i];
    return 1;
}

int Process32FirstW(snap_t *s, PROCESSENTRY32W *e) { if (s) s->i = 0; return next(s, e); }
int Process32NextW(snap_t *s, PROCESSENTRY32W *e) { return next(s, e); }

int CloseHandle(snap_t *s)
{
    if (s) { free(s->p); free(s); }
    return 1;
}
