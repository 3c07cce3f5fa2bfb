/*
 * prxptyhelper.c - starts a command on a pseudo terminal as a given user.
 *
 * A stand-in written for this project. It is the program that
 * Phd/src/Proxy/Mono/Host/EvvorioTerminalFrontendLib/Linux/ProcessFactory.cs
 * starts as
 *
 *     prxptyhelper SLAVE_PTY_PATH UID GID COMMAND [ARGS...]
 *
 * It starts a new session, makes the slave pty its controlling terminal and
 * its stdin/stdout/stderr, switches to GID and UID, sets HOME, USER, LOGNAME
 * and SHELL for that user, and replaces itself with COMMAND (found on PATH).
 *
 * Exit status: 2 for a usage error, 1 for any other failure before exec,
 * 127 when the exec itself fails. Errors go to stderr as one line.
 *
 * Build: gcc -O2 -Wall -o prxptyhelper prxptyhelper.c
 */

#define _GNU_SOURCE

#include <errno.h>
#include <fcntl.h>
#include <grp.h>
#include <limits.h>
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/types.h>
#include <unistd.h>

static const char *prog = "prxptyhelper";

static void fail(int status, const char *what, const char *arg)
{
	int err = errno;

	if (arg != NULL)
		fprintf(stderr, "%s: %s %s: %s\n", prog, what, arg, strerror(err));
	else
		fprintf(stderr, "%s: %s: %s\n", prog, what, strerror(err));
	exit(status);
}

/* Parses a decimal uid or gid; returns 0 on success. */
static int parse_id(const char *text, unsigned long *id)
{
	char *end;

	if (*text < '0' || *text > '9')
		return -1;
	errno = 0;
	*id = strtoul(text, &end, 10);
	if (errno != 0 || *end != '\0' || *id >= (unsigned long)(id_t)-1)
		return -1;
	return 0;
}

int main(int argc, char **argv)
{
	const char *slave_path;
	struct passwd *pw;
	unsigned long value;
	uid_t uid;
	gid_t gid;
	int already;
	int fd;

	if (argc < 5) {
		fprintf(stderr, "usage: %s SLAVE_PTY_PATH UID GID COMMAND [ARGS...]\n", prog);
		return 2;
	}
	slave_path = argv[1];
	if (parse_id(argv[2], &value) != 0) {
		fprintf(stderr, "%s: bad uid: %s\n", prog, argv[2]);
		return 2;
	}
	uid = (uid_t)value;
	if (parse_id(argv[3], &value) != 0) {
		fprintf(stderr, "%s: bad gid: %s\n", prog, argv[3]);
		return 2;
	}
	gid = (gid_t)value;

	/* New session without a controlling terminal. */
	if (setsid() < 0)
		fail(1, "setsid", NULL);

	fd = open(slave_path, O_RDWR);
	if (fd < 0)
		fail(1, "cannot open", slave_path);
	if (ioctl(fd, TIOCSCTTY, 0) < 0)
		fail(1, "cannot make controlling terminal of", slave_path);

	if (dup2(fd, STDIN_FILENO) < 0 || dup2(fd, STDOUT_FILENO) < 0 ||
	    dup2(fd, STDERR_FILENO) < 0)
		fail(1, "dup2", NULL);

	/*
	 * Close everything else, including the fd just opened and any pty
	 * master or other descriptor inherited from the caller: a copy of the
	 * master held by the command would keep the terminal from hanging up.
	 */
	if (close_range(STDERR_FILENO + 1, ~0U, 0) < 0) {
		long max = sysconf(_SC_OPEN_MAX);
		long i;

		if (max < 0 || max > INT_MAX)
			max = 1024;
		for (i = STDERR_FILENO + 1; i < max; i++)
			close((int)i);
	}

	/*
	 * Group first, then user. When we already run as exactly these ids
	 * (not root), the supplementary groups can't be changed and need not
	 * be, so that failure alone is ignored.
	 */
	already = getuid() == uid && geteuid() == uid &&
		  getgid() == gid && getegid() == gid;
	pw = getpwuid(uid);
	if (pw != NULL) {
		if (initgroups(pw->pw_name, gid) < 0 && !already)
			fail(1, "initgroups for", pw->pw_name);
	} else {
		if (setgroups(1, &gid) < 0 && !already)
			fail(1, "setgroups", NULL);
	}
	if (setgid(gid) < 0)
		fail(1, "setgid", argv[3]);
	if (setuid(uid) < 0)
		fail(1, "setuid", argv[2]);
	/* Unless uid is 0, make sure root can't be regained. */
	if (uid != 0 && setuid(0) == 0) {
		fprintf(stderr, "%s: could not drop root privileges\n", prog);
		return 1;
	}

	if (pw != NULL) {
		if (setenv("HOME", pw->pw_dir, 1) < 0 ||
		    setenv("USER", pw->pw_name, 1) < 0 ||
		    setenv("LOGNAME", pw->pw_name, 1) < 0 ||
		    setenv("SHELL", pw->pw_shell[0] ? pw->pw_shell : "/bin/sh", 1) < 0)
			fail(1, "setenv", NULL);
	}

	execvp(argv[4], &argv[4]);
	fail(127, "cannot run", argv[4]);
	return 127;
}
