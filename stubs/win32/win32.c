/* Stand-in for the Win32 functions that UserProcess imports from kernel32.dll and advapi32.dll (mapped to this
   library by <dllmap> in GCUBridge.exe.config). There is one session here: a token is a slot holding a session id.
   CreateProcessAsUserW runs the command line (backslashes turned to slashes) in the given current directory; the
   started program itself holds the returned process id and none of the service's files or sockets; as an orphan it
   is reaped by init when it ends. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

typedef struct { void *hProcess, *hThread; uint32_t dwProcessId, dwThreadId; } PROCESS_INFORMATION;

static uint32_t tokens[256];
static intptr_t token_count;

static void *new_token(uint32_t session)
{
    tokens[token_count % 256] = session;
    return (void *)++token_count;
}

uint32_t WTSGetActiveConsoleSessionId(void) { return (uint32_t)getsid(0); }

int OpenProcessToken(void *process, uint32_t access, void **token)
{
    *token = new_token(WTSGetActiveConsoleSessionId());
    return 1;
}

int DuplicateTokenEx(void *token, uint32_t access, void *attributes, int level, int type, void **new_handle)
{
    *new_handle = new_token(tokens[((intptr_t)token - 1) % 256]);
    return 1;
}

int SetTokenInformation(void *token, int information_class, uint32_t *information, uint32_t length)
{
    tokens[((intptr_t)token - 1) % 256] = *information;
    return 1;
}

int CloseHandle(void *handle) { return 1; }

/* UTF-16 to UTF-8, with backslashes turned to slashes. */
static char *to_utf8(const uint16_t *text)
{
    if (!text)
        return NULL;
    size_t length = 0;
    while (text[length])
        length++;
    char *out = malloc(length * 3 + 1), *p = out;
    for (size_t i = 0; i < length; i++)
    {
        uint16_t c = text[i] == '\\' ? '/' : text[i];
        if (c < 0x80)
            *p++ = (char)c;
        else if (c < 0x800)
            *p++ = (char)(0xC0 | c >> 6), *p++ = (char)(0x80 | (c & 0x3F));
        else
            *p++ = (char)(0xE0 | c >> 12), *p++ = (char)(0x80 | (c >> 6 & 0x3F)), *p++ = (char)(0x80 | (c & 0x3F));
    }
    *p = 0;
    return out;
}

int CreateProcessAsUserW(void *token, const uint16_t *application, const uint16_t *command_line, void *process_attributes,
                         void *thread_attributes, int inherit_handles, uint32_t flags, void *environment,
                         const uint16_t *current_directory, void *startup_info, PROCESS_INFORMATION *info)
{
    char *command = to_utf8(command_line ? command_line : application), *directory = to_utf8(current_directory);
    char *shell_command = malloc(strlen(command) + 6);
    strcpy(shell_command, "exec ");
    strcat(shell_command, command);
    int pipe_fds[2];
    pid_t pid = 0;
    if (pipe(pipe_fds) == 0)
    {
        pid_t child = fork();
        if (child == 0)
        {
            pid_t grandchild = fork();
            if (grandchild == 0)
            {
                for (int fd = 3; fd < 4096; fd++) /* the service's sockets stay with the service */
                    close(fd);
                if (!directory || chdir(directory) == 0)
                    execl("/bin/sh", "sh", "-c", shell_command, (char *)NULL);
                _exit(127);
            }
            write(pipe_fds[1], &grandchild, sizeof grandchild);
            _exit(0);
        }
        close(pipe_fds[1]);
        if (child > 0 && read(pipe_fds[0], &pid, sizeof pid) != sizeof pid)
            pid = 0;
        close(pipe_fds[0]);
        if (child > 0)
            waitpid(child, NULL, 0);
    }
    free(command);
    free(directory);
    free(shell_command);
    if (pid <= 0)
        return 0;
    info->hProcess = (void *)(intptr_t)pid;
    info->hThread = NULL;
    info->dwProcessId = (uint32_t)pid;
    info->dwThreadId = 0;
    return 1;
}
