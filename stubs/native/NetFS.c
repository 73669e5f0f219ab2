/* Stand-in for macOS NetFS.framework (see README): NetFSMountURLSync reads its arguments from
 * their property list handles (see README) and hands the mount on to davfs2,
 * "mount -t davfs URL PATH", answering its user and password prompts on standard input. */
#include <errno.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

/* The text of a <string> handle, with the XML escapes undone; NULL when there is none. */
static char *read_string(const char *handle)
{
	static const char *entities[][2] = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" } };
	const char *start = handle ? strstr(handle, "<string>") : NULL;
	const char *end = start ? strstr(start, "</string>") : NULL;
	char *text, *out;
	size_t i;

	if (!start || !end)
		return NULL;
	start += strlen("<string>");
	text = out = calloc(end - start + 1, 1);
	while (start < end) {
		for (i = 0; i < 5; i++)
			if (!strncmp(start, entities[i][0], strlen(entities[i][0])))
				break;
		if (i < 5) {
			*out++ = entities[i][1][0];
			start += strlen(entities[i][0]);
		} else
			*out++ = *start++;
	}
	return text;
}

/* A file: URL as a path, its %XX escapes undone and without a trailing slash. */
static char *file_url_to_path(char *url)
{
	char *in = url + (strncmp(url, "file://", 7) ? 0 : 7), *out = url;
	unsigned int code;

	while (*in) {
		if (in[0] == '%' && sscanf(in + 1, "%2x", &code) == 1) {
			*out++ = (char)code;
			in += 3;
		} else
			*out++ = *in++;
	}
	if (out - url > 1 && out[-1] == '/')
		out--;
	*out = '\0';
	return url;
}

static char *escape_xml(const char *text)
{
	char *out = malloc(strlen(text) * 6 + 1), *p = out;

	for (; *text; text++) {
		switch (*text) {
		case '&': p += sprintf(p, "&amp;"); break;
		case '<': p += sprintf(p, "&lt;"); break;
		case '>': p += sprintf(p, "&gt;"); break;
		default: *p++ = *text;
		}
	}
	*p = '\0';
	return out;
}

int NetFSMountURLSync(const char *url, const char *mountpath, const char *user, const char *passwd,
	const char *open_options, const char *mount_options, char **mountpoints)
{
	char *remote = read_string(url), *path = read_string(mountpath);
	char *name = read_string(user), *secret = read_string(passwd);
	int input[2], status = 0, result;
	pid_t pid;
	FILE *answers;
	void (*old_handler)(int);

	(void)open_options;
	(void)mount_options;
	*mountpoints = NULL;
	if (!remote || !path || pipe(input) != 0)
		return EINVAL;
	file_url_to_path(path);
	pid = fork();
	if (pid == 0) {
		dup2(input[0], STDIN_FILENO);
		close(input[0]);
		close(input[1]);
		execlp("mount", "mount", "-t", "davfs", remote, path, (char *)NULL);
		_exit(127);
	}
	close(input[0]);
	/* A mount that ends before reading its answers must not end this process. */
	old_handler = signal(SIGPIPE, SIG_IGN);
	answers = fdopen(input[1], "w");
	fprintf(answers, "%s\n%s\n", name ? name : "", secret ? secret : "");
	fclose(answers);
	signal(SIGPIPE, old_handler);
	if (pid < 0 || waitpid(pid, &status, 0) < 0)
		result = errno ? errno : EIO;
	else if (WIFEXITED(status) && WEXITSTATUS(status) == 0)
		result = 0;
	else
		result = EIO;
	if (result == 0) {
		char *escaped = escape_xml(path);
		*mountpoints = malloc(strlen(escaped) + 32);
		sprintf(*mountpoints, "<array><string>%s</string></array>", escaped);
		free(escaped);
	}
	free(remote);
	free(path);
	free(name);
	free(secret);
	return result;
}
