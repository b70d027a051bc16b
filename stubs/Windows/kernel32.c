/* Stand-in for Windows' kernel32.dll: the calling thread's id. */
#include <unistd.h>
#include <sys/syscall.h>

int GetCurrentThreadId(void)
{
	return (int) syscall(SYS_gettid);
}
