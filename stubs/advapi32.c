/*
 * advapi32.c —— ElevationProbe（src/Program.cs）所调 Windows API 的替身：
 * kernel32 的 GetCurrentProcess、advapi32 的 OpenProcessToken / GetTokenInformation。
 * 只为在 Linux + Mono 上运行：Mono 把 advapi32.dll 找成库路径上的 libadvapi32.so；
 * kernel32.dll 的函数在进程全局符号里找，所以 run.sh 同时把本库放进 LD_PRELOAD。
 * 令牌只回答 TokenElevation（类 20）：以 root 运行（geteuid()==0）即为已提升。
 */
#include <errno.h>
#include <stdint.h>
#include <unistd.h>

/* Windows 的当前进程伪句柄是 -1 */
intptr_t GetCurrentProcess(void) { return -1; }

int OpenProcessToken(intptr_t process, int access, intptr_t *token)
{
    if (process != -1) { errno = EINVAL; return 0; }
    *token = 0x7070;   /* 只代表本进程的令牌 */
    return 1;
}

int GetTokenInformation(intptr_t token, int infoClass, int *info, int infoLength, int *returnLength)
{
    *returnLength = sizeof(int);
    if (token != 0x7070 || infoClass != 20 || infoLength < (int)sizeof(int)) { errno = EINVAL; return 0; }
    *info = geteuid() == 0;
    return 1;
}
