/* Stand-in for the native Ipc2.Connection.dll: the nine exports src/Ipc.cs declares, over local
 * stream sockets (Linux abstract namespace) named after the interface name. Each message is a frame
 * header (kind, sequence number, length) and its payload, so that both ends may call at any time
 * and each reply finds its call. */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

typedef struct conn conn_t;

typedef struct
{
	void (*receive)(void *custom, void *in_data, int in_size, void **out_data, int *out_size);
	void (*disconnect)(void *custom);
	void (*execute_work)(void *custom, void *work, int is_blocking);
} data_callbacks_t;

typedef struct
{
	void (*connect)(void *custom, conn_t *handle, data_callbacks_t *data_callbacks, void **data_custom);
	void (*disconnect)(void *custom);
	void (*execute_work)(void *custom, void *work, int is_blocking);
} server_callbacks_t;

enum { KIND_CALL, KIND_REPLY };

typedef struct
{
	uint32_t kind, seq, size;
} frame_t;

/* A send waiting for its reply; it lives on the sender's stack. */
typedef struct pending
{
	uint32_t seq;
	int done;
	void *data;
	int size;
	struct pending *next;
} pending_t;

/* A handle is never freed: after close it stays, down and without a socket, so that a later send
 * on it fails. */
struct conn
{
	int fd;
	int down;
	int works;
	uint32_t next_seq;
	pending_t *pending;
	pthread_mutex_t lock;
	pthread_mutex_t write_lock;
	pthread_cond_t changed;
	data_callbacks_t callbacks;
	server_callbacks_t server_callbacks;
	void *custom;
};

typedef struct
{
	conn_t *conn;
	frame_t frame;
	void *data;
} work_t;

void *ixvera_ipc2_alloc(conn_t *conn, int size)
{
	void *mem = malloc(size > 0 ? size : 1);
	if(mem == NULL)
		abort();
	return mem;
}

void ixvera_ipc2_free(conn_t *conn, void *mem)
{
	free(mem);
}

conn_t *ixvera_ipc2_connection_create(void)
{
	conn_t *c = calloc(1, sizeof *c);
	c->fd = -1;
	c->down = 1;
	pthread_mutex_init(&c->lock, NULL);
	pthread_mutex_init(&c->write_lock, NULL);
	pthread_cond_init(&c->changed, NULL);
	return c;
}

/* A socket bound and listening (serve) or connected to the interface's name, or -1. */
static int open_socket(const char *interface_name, int serve)
{
	struct sockaddr_un address = { .sun_family = AF_UNIX };
	int n = snprintf(address.sun_path + 1, sizeof address.sun_path - 1, "ixvera_ipc2.%s", interface_name);
	socklen_t length = offsetof(struct sockaddr_un, sun_path) + 1 + n;
	int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
	if(fd < 0)
		return -1;
	if(n >= (int)sizeof address.sun_path - 1
		|| (serve ? bind(fd, (struct sockaddr *)&address, length) != 0 || listen(fd, 16) != 0
			: connect(fd, (struct sockaddr *)&address, length) != 0))
	{
		close(fd);
		return -1;
	}
	return fd;
}

static int start(conn_t *c, void *(*run)(void *))
{
	pthread_t thread;
	if(pthread_create(&thread, NULL, run, c) != 0)
		return 1;
	pthread_detach(thread);
	return 0;
}

static int read_all(int fd, void *buf, size_t size)
{
	while(size > 0)
	{
		ssize_t n = recv(fd, buf, size, 0);
		if(n < 0 && errno == EINTR)
			continue;
		if(n <= 0)
			return -1;
		buf = (char *)buf + n;
		size -= n;
	}
	return 0;
}

static int write_all(int fd, const void *buf, size_t size)
{
	while(size > 0)
	{
		ssize_t n = send(fd, buf, size, MSG_NOSIGNAL);
		if(n < 0 && errno == EINTR)
			continue;
		if(n <= 0)
			return -1;
		buf = (const char *)buf + n;
		size -= n;
	}
	return 0;
}

/* A frame that fails half-written leaves the stream unusable, so the socket is shut down. */
static int write_frame(conn_t *c, uint32_t kind, uint32_t seq, const void *data, int size)
{
	frame_t frame = { kind, seq, (uint32_t)size };
	int result = -1;
	pthread_mutex_lock(&c->write_lock);
	if(c->fd >= 0)
	{
		result = write_all(c->fd, &frame, sizeof frame) == 0 && write_all(c->fd, data, size) == 0 ? 0 : -1;
		if(result != 0)
			shutdown(c->fd, SHUT_RDWR);
	}
	pthread_mutex_unlock(&c->write_lock);
	return result;
}

/* Hands calls to execute_work and replies to their senders; once the socket ends, fails the pending
 * sends, waits for the connection's work and calls the disconnect callback. */
static void *reader(void *arg)
{
	conn_t *c = arg;
	frame_t frame;
	while(read_all(c->fd, &frame, sizeof frame) == 0)
	{
		void *data = ixvera_ipc2_alloc(c, frame.size);
		if(read_all(c->fd, data, frame.size) != 0)
		{
			free(data);
			break;
		}
		pthread_mutex_lock(&c->lock);
		if(frame.kind == KIND_CALL)
		{
			work_t *work = malloc(sizeof *work);
			*work = (work_t){ c, frame, data };
			c->works++;
			pthread_mutex_unlock(&c->lock);
			c->callbacks.execute_work(c->custom, work, 0);
			continue;
		}
		pending_t *p = c->pending;
		while(p != NULL && p->seq != frame.seq)
			p = p->next;
		if(p != NULL)
		{
			p->data = data;
			p->size = frame.size;
			p->done = 1;
			pthread_cond_broadcast(&c->changed);
		}
		else
			free(data);
		pthread_mutex_unlock(&c->lock);
	}
	pthread_mutex_lock(&c->lock);
	c->down = 1;
	pthread_cond_broadcast(&c->changed);
	while(c->works > 0)
		pthread_cond_wait(&c->changed, &c->lock);
	pthread_mutex_unlock(&c->lock);
	c->callbacks.disconnect(c->custom);
	return NULL;
}

static void *acceptor(void *arg)
{
	conn_t *server = arg;
	for(;;)
	{
		int fd = accept4(server->fd, NULL, NULL, SOCK_CLOEXEC);
		if(fd < 0 && (errno == EINTR || errno == ECONNABORTED))
			continue;
		if(fd < 0)
			break;
		conn_t *c = ixvera_ipc2_connection_create();
		c->fd = fd;
		c->down = 0;
		server->server_callbacks.connect(server->custom, c, &c->callbacks, &c->custom);
		start(c, reader);
	}
	server->server_callbacks.disconnect(server->custom);
	return NULL;
}

void ixvera_ipc2_connection_close(conn_t *c)
{
	pthread_mutex_lock(&c->write_lock);
	pthread_mutex_lock(&c->lock);
	c->down = 1;
	if(c->fd >= 0)
		close(c->fd);
	c->fd = -1;
	pthread_mutex_unlock(&c->lock);
	pthread_mutex_unlock(&c->write_lock);
}

int ixvera_ipc2_connection_listen(conn_t *c, const char *interface_name, int accept_remote_connections,
	server_callbacks_t *callbacks, void *custom)
{
	c->fd = open_socket(interface_name, 1);
	if(c->fd < 0)
		return 1;
	c->server_callbacks = *callbacks;
	c->custom = custom;
	return start(c, acceptor);
}

int ixvera_ipc2_connection_connect(conn_t *c, const char *interface_name, const char *remote_host,
	data_callbacks_t *callbacks, void *custom)
{
	c->fd = open_socket(interface_name, 0);
	if(c->fd < 0)
		return 1;
	c->callbacks = *callbacks;
	c->custom = custom;
	c->down = 0;
	return start(c, reader);
}

int ixvera_ipc2_connection_send(conn_t *c, void *in_data, int in_size, void **out_data, int *out_size)
{
	pending_t p = { 0 };
	pthread_mutex_lock(&c->lock);
	if(c->down)
	{
		pthread_mutex_unlock(&c->lock);
		return 1;
	}
	p.seq = ++c->next_seq;
	p.next = c->pending;
	c->pending = &p;
	pthread_mutex_unlock(&c->lock);

	int written = write_frame(c, KIND_CALL, p.seq, in_data, in_size) == 0;
	pthread_mutex_lock(&c->lock);
	while(written && !p.done && !c->down)
		pthread_cond_wait(&c->changed, &c->lock);
	pending_t **link = &c->pending;
	while(*link != &p)
		link = &(*link)->next;
	*link = p.next;
	pthread_mutex_unlock(&c->lock);
	if(!p.done)
		return 1;
	*out_data = p.data;
	*out_size = p.size;
	return 0;
}

/* Returns at once: sends fail from now on, and the reader or acceptor ends and calls back. */
void ixvera_ipc2_connection_disconnect(conn_t *c)
{
	pthread_mutex_lock(&c->lock);
	c->down = 1;
	pthread_cond_broadcast(&c->changed);
	if(c->fd >= 0)
		shutdown(c->fd, SHUT_RDWR);
	pthread_mutex_unlock(&c->lock);
}

void ixvera_ipc2_execute_work(work_t *work)
{
	conn_t *c = work->conn;
	void *out_data = NULL;
	int out_size = 0;
	c->callbacks.receive(c->custom, work->data, work->frame.size, &out_data, &out_size);
	write_frame(c, KIND_REPLY, work->frame.seq, out_data, out_size);
	free(work->data);
	free(out_data);
	free(work);
	pthread_mutex_lock(&c->lock);
	c->works--;
	pthread_cond_broadcast(&c->changed);
	pthread_mutex_unlock(&c->lock);
}
