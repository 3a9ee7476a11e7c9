/* Stand-in for winmm.dll's multimedia timer where there is no Windows: libwinmm.so, which Mono
   loads for DllImport("winmm.dll"). timeSetEvent calls the callback on its own thread every
   interval (once for a one-shot timer) until timeKillEvent. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

#define TIME_PERIODIC 1
#define TIMERR_NOERROR 0
#define TIMERR_NOCANDO 97
#define SLOTS 64

typedef void (*TimerCallback)(uint32_t id, uint32_t msg, void *user, void *rsv1, void *rsv2);

struct timer { uint32_t id, delay, type; TimerCallback callback; void *user; };

static volatile uint32_t live[SLOTS];
static uint32_t next_id = 1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void *run(void *arg)
{
    struct timer t = *(struct timer *)arg;
    struct timespec wait = { t.delay / 1000, (long)(t.delay % 1000) * 1000000L };
    free(arg);
    do {
        nanosleep(&wait, NULL);
        if (live[t.id % SLOTS] != t.id) break;
        t.callback(t.id, 0, t.user, NULL, NULL);
    } while (t.type & TIME_PERIODIC);
    __sync_bool_compare_and_swap(&live[t.id % SLOTS], t.id, 0);
    return NULL;
}

uint32_t timeSetEvent(uint32_t delay, uint32_t resolution, TimerCallback callback, void *user, uint32_t type)
{
    pthread_t thread;
    struct timer *t = malloc(sizeof *t);
    uint32_t id;
    (void)resolution;
    pthread_mutex_lock(&lock);
    id = next_id++;
    live[id % SLOTS] = id;
    pthread_mutex_unlock(&lock);
    t->id = id; t->delay = delay; t->type = type; t->callback = callback; t->user = user;
    if (pthread_create(&thread, NULL, run, t) != 0) { live[id % SLOTS] = 0; free(t); return 0; }
    pthread_detach(thread);
    return id;
}

uint32_t timeKillEvent(uint32_t id)
{
    return id != 0 && __sync_bool_compare_and_swap(&live[id % SLOTS], id, 0) ? TIMERR_NOERROR : TIMERR_NOCANDO;
}

/* Linux timers need no resolution set. */
uint32_t timeBeginPeriod(uint32_t period) { (void)period; return TIMERR_NOERROR; }

uint32_t timeEndPeriod(uint32_t period) { (void)period; return TIMERR_NOERROR; }
