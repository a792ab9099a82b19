/*
 * Stand-in for Windows' winmm.dll: the multimedia timer functions that HiResTimer calls, on POSIX threads.
 * Built as libwinmm.so, which Mono loads for DllImport("winmm.dll").
 */
#include <pthread.h>
#include <stdlib.h>
#include <time.h>

typedef struct { unsigned int wPeriodMin, wPeriodMax; } TimeCaps;
typedef void (*TimerProc)(int id, int msg, int *userCtx, int rsv1, int rsv2);

typedef struct Timer
{
	struct Timer *next;
	unsigned int id;
	int delay, periodic, userCtx;
	volatile int stop, detached;
	TimerProc proc;
	pthread_t thread;
} Timer;

static pthread_mutex_t timersLock = PTHREAD_MUTEX_INITIALIZER;
static Timer *timers;
static unsigned int lastId;

unsigned int timeGetDevCaps(TimeCaps *caps, int size)
{
	caps->wPeriodMin = 1;
	caps->wPeriodMax = 1000000;
	return 0;
}

/* Linux timers already have a fine resolution. */
unsigned int timeBeginPeriod(int ms) { return 0; }
unsigned int timeEndPeriod(int ms) { return 0; }

static void *run(void *arg)
{
	Timer *t = arg;
	struct timespec due, now;
	clock_gettime(CLOCK_MONOTONIC, &due);
	while (!t->stop)
	{
		due.tv_nsec += (long)t->delay * 1000000L;
		due.tv_sec += due.tv_nsec / 1000000000L;
		due.tv_nsec %= 1000000000L;
		clock_gettime(CLOCK_MONOTONIC, &now);
		if (now.tv_sec > due.tv_sec || (now.tv_sec == due.tv_sec && now.tv_nsec > due.tv_nsec))
			due = now; /* late: no burst of ticks to catch up */
		clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &due, NULL);
		if (t->stop)
			break;
		t->proc((int)t->id, 0, &t->userCtx, 0, 0);
		if (!t->periodic)
			break;
	}
	if (t->detached)
		free(t);
	return NULL;
}

/* eventType 1 is TIME_PERIODIC, 0 TIME_ONESHOT. Answers the timer's id, 0 on failure. */
unsigned int timeSetEvent(int delay, int resolution, TimerProc proc, int *userCtx, int eventType)
{
	Timer *t = calloc(1, sizeof(Timer));
	if (!t)
		return 0;
	t->delay = delay > 0 ? delay : 1;
	t->periodic = eventType & 1;
	t->userCtx = userCtx ? *userCtx : 0;
	t->proc = proc;
	pthread_mutex_lock(&timersLock);
	t->id = ++lastId;
	t->next = timers;
	timers = t;
	pthread_mutex_unlock(&timersLock);
	if (pthread_create(&t->thread, NULL, run, t) != 0)
	{
		pthread_mutex_lock(&timersLock);
		timers = t->next;
		pthread_mutex_unlock(&timersLock);
		free(t);
		return 0;
	}
	return t->id;
}

/* Stops the timer and waits for its thread to end. 97 is TIMERR_NOCANDO. */
unsigned int timeKillEvent(unsigned int id)
{
	Timer **p, *t = NULL;
	pthread_mutex_lock(&timersLock);
	for (p = &timers; *p; p = &(*p)->next)
		if ((*p)->id == id)
		{
			t = *p;
			*p = t->next;
			break;
		}
	pthread_mutex_unlock(&timersLock);
	if (!t)
		return 97;
	t->stop = 1;
	if (pthread_equal(t->thread, pthread_self()))
	{
		/* killed from its own callback: the thread frees the timer as it ends */
		t->detached = 1;
		pthread_detach(t->thread);
		return 0;
	}
	pthread_join(t->thread, NULL);
	free(t);
	return 0;
}
