/*
 * Stand-in for the native Sumo core (sumocore.dll), which cannot be had here. It exports the 37
 * names that SumoCore.LoadCore binds, each with the signature of its delegate in SumoCore.cs.
 * Its model is a text file, one "NAME VALUE" line a variable, and its commands are the few a
 * SumoCmd run sends: set, mode, execute, message, run and exit; csumo_kill stops it at once.
 * The licence check always refuses. Built with gcc as a shared object by stubs/install.sh.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int (*callback_t)(void *handle);

typedef struct variable { char *name; double value; } variable;
typedef struct command { char *text; struct command *next; } command;

typedef struct core {
    pthread_mutex_t lock;
    pthread_cond_t changed;
    variable *vars;
    int nvars;
    callback_t datacomm, message, finished;
    command *first, *last;
    long sent, done;
    int threaded, exited;
    pthread_t thread;
    char *messages;   /* queued messages, each ended by '\n' */
    char *returned_messages, *returned_names;   /* the last lists handed back, owned by the core */
    int *types;
    char mode[64];
} core;

static __thread char value_text[64];

static char *append(char *text, const char *more, char end)
{
    size_t len = text ? strlen(text) : 0;
    text = realloc(text, len + strlen(more) + 2);
    strcpy(text + len, more);
    text[len + strlen(more)] = end;
    text[len + strlen(more) + 1] = 0;
    return text;
}

static variable *find(core *c, const char *name)
{
    for (int i = 0; i < c->nvars; i++)
        if (strcmp(c->vars[i].name, name) == 0) return &c->vars[i];
    return NULL;
}

static void set(core *c, const char *name, double value)
{
    pthread_mutex_lock(&c->lock);
    variable *v = find(c, name);
    if (!v) {
        c->vars = realloc(c->vars, (c->nvars + 1) * sizeof(variable));
        v = &c->vars[c->nvars++];
        v->name = strdup(name);
    }
    v->value = value;
    pthread_mutex_unlock(&c->lock);
}

static double get(core *c, const char *name)
{
    pthread_mutex_lock(&c->lock);
    variable *v = find(c, name);
    double value = v ? v->value : 0;
    pthread_mutex_unlock(&c->lock);
    return value;
}

/* Queues a message, then calls the message callback with no lock held. */
static void post(core *c, const char *text)
{
    pthread_mutex_lock(&c->lock);
    c->messages = append(c->messages, text, '\n');
    pthread_mutex_unlock(&c->lock);
    if (c->message) c->message(c);
}

static void run_statements(core *c, const char *text);

static void run_statement(core *c, char *s)
{
    char name[256], error[600];
    double value;
    int used = 0;
    if (sscanf(s, "set %255s %lf %n", name, &value, &used) == 2 && s[used] == 0) {
        set(c, name, value);
    } else if (sscanf(s, "mode %63s %n", c->mode, &used) == 1 && s[used] == 0) {
    } else if (strncmp(s, "execute \"", 9) == 0 && s[strlen(s) - 1] == '"' && strlen(s) > 10) {
        s[strlen(s) - 1] = 0;
        FILE *f = fopen(s + 9, "r");
        char *script = NULL, line[1024];
        if (!f) {
            snprintf(error, sizeof error, "Cannot open script: %s", s + 9);
            post(c, error);
            return;
        }
        while (fgets(line, sizeof line, f)) script = append(script, line, 0);
        fclose(f);
        if (script) run_statements(c, script);
        free(script);
    } else if (strncmp(s, "message ", 8) == 0) {
        post(c, s + 8);
    } else if (strcmp(s, "run") == 0) {
        while (!c->exited && get(c, "Sumo__Time") < get(c, "Sumo__StopTime")) {
            set(c, "Sumo__Time", get(c, "Sumo__Time") + 1);
            if (c->datacomm) c->datacomm(c);
        }
        post(c, "530004 Simulation finished");
        if (c->finished) c->finished(c);
    } else if (strcmp(s, "exit") == 0) {
        c->exited = 1;
    } else {
        snprintf(error, sizeof error, "Unknown statement: %s", s);
        post(c, error);
    }
}

/* Splits at ';' and line ends, trims, and skips blank statements; stops after exit. */
static void run_statements(core *c, const char *text)
{
    char *copy = strdup(text), *rest = copy, *s;
    while (!c->exited && (s = strsep(&rest, ";\r\n")) != NULL) {
        while (*s == ' ' || *s == '\t') s++;
        char *end = s + strlen(s);
        while (end > s && (end[-1] == ' ' || end[-1] == '\t')) *--end = 0;
        if (*s) run_statement(c, s);
    }
    free(copy);
}

static void *session(void *handle)
{
    core *c = handle;
    while (!c->exited) {
        pthread_mutex_lock(&c->lock);
        while (!c->first && !c->exited) pthread_cond_wait(&c->changed, &c->lock);
        command *next = c->first;
        if (!next) {
            pthread_mutex_unlock(&c->lock);
            break;
        }
        c->first = next->next;
        if (!c->first) c->last = NULL;
        pthread_mutex_unlock(&c->lock);
        run_statements(c, next->text);
        free(next->text);
        free(next);
        pthread_mutex_lock(&c->lock);
        c->done++;
        pthread_cond_broadcast(&c->changed);
        pthread_mutex_unlock(&c->lock);
    }
    return NULL;
}

/* Without a session thread, a command runs at once on the caller's thread. */
static void queue_command(core *c, const char *text, int wait)
{
    if (!c->threaded) {
        run_statements(c, text);
        return;
    }
    command *cmd = calloc(1, sizeof(command));
    cmd->text = strdup(text);
    pthread_mutex_lock(&c->lock);
    if (c->last) c->last->next = cmd; else c->first = cmd;
    c->last = cmd;
    long number = ++c->sent;
    pthread_cond_broadcast(&c->changed);
    while (wait && !c->exited && c->done < number) pthread_cond_wait(&c->changed, &c->lock);
    pthread_mutex_unlock(&c->lock);
}

static const char *hand_back(char **slot, char *text)
{
    free(*slot);
    *slot = text;
    return text;
}

void *csumo_create(void)
{
    core *c = calloc(1, sizeof(core));
    pthread_mutex_init(&c->lock, NULL);
    pthread_cond_init(&c->changed, NULL);
    return c;
}

int csumo_model_load(void *handle, const char *path)
{
    core *c = handle;
    char line[1024], name[256];
    double value;
    int used;
    FILE *f = fopen(path, "r");
    if (!f) return 1;
    c->nvars = 0;
    set(c, "Sumo__Time", 0);
    set(c, "Sumo__StopTime", 0);
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "%255s %lf %n", name, &value, &used) != 2 || line[used] != 0) {
            fclose(f);
            return 2;
        }
        set(c, name, value);
    }
    fclose(f);
    return 0;
}

void csumo_datacomm_callback_register(void *handle, callback_t callback) { ((core *)handle)->datacomm = callback; }
void csumo_message_callback_register(void *handle, callback_t callback) { ((core *)handle)->message = callback; }
void csumo_datacomm_simulation_finished_register(void *handle, callback_t callback) { ((core *)handle)->finished = callback; }

void csumo_start_core_session(void *handle, short septhread)
{
    core *c = handle;
    c->threaded = septhread == 1;
    if (c->threaded) pthread_create(&c->thread, NULL, session, c);
    post(c, "530049 Model initialised");
}

void csumo_command_send(void *handle, const char *command) { queue_command(handle, command, 0); }
void csumo_command_send_blocking(void *handle, const char *command) { queue_command(handle, command, 1); }

void csumo_wait_for_finished(void *handle)
{
    core *c = handle;
    if (!c->threaded) return;
    pthread_join(c->thread, NULL);
    c->threaded = 0;
}

const char *csumo_messages_get_all(void *handle, char delimiter)
{
    core *c = handle;
    pthread_mutex_lock(&c->lock);
    char *all = c->messages ? c->messages : strdup("");
    c->messages = NULL;
    if (*all) all[strlen(all) - 1] = 0;
    for (char *p = all; (p = strchr(p, '\n')) != NULL; p++) *p = delimiter;
    const char *result = hand_back(&c->returned_messages, all);
    pthread_mutex_unlock(&c->lock);
    return result;
}

const char *csumo_get_variables(void *handle, unsigned char delimiter)
{
    core *c = handle;
    char *list = strdup("");
    pthread_mutex_lock(&c->lock);
    for (int i = 0; i < c->nvars; i++) list = append(list, c->vars[i].name, i + 1 < c->nvars ? delimiter : 0);
    const char *result = hand_back(&c->returned_names, list);
    pthread_mutex_unlock(&c->lock);
    return result;
}

const char *csumo_get_variables_sumosymbol(void *handle, unsigned char delimiter)
{
    return csumo_get_variables(handle, delimiter);
}

int *csumo_get_variables_types(void *handle, int *size)
{
    core *c = handle;
    pthread_mutex_lock(&c->lock);
    free(c->types);
    c->types = calloc(c->nvars + 1, sizeof(int));
    *size = c->nvars;
    pthread_mutex_unlock(&c->lock);
    return c->types;
}

const char *csumo_var_get(void *handle, const char *name)
{
    core *c = handle;
    pthread_mutex_lock(&c->lock);
    variable *v = find(c, name);
    if (v) snprintf(value_text, sizeof value_text, "%g", v->value);
    else value_text[0] = 0;
    pthread_mutex_unlock(&c->lock);
    return value_text;
}

short csumo_license_is_valid(void *handle, const char *file) { return 0; }

void csumo_destroy(void *handle) { free(handle); }
void csumo_force_quit(void *handle) {}

/* Stops the session: no further statement runs, and waiting callers are woken. */
void csumo_kill(void *handle)
{
    core *c = handle;
    pthread_mutex_lock(&c->lock);
    c->exited = 1;
    pthread_cond_broadcast(&c->changed);
    pthread_mutex_unlock(&c->lock);
}

void csumo_set_initial_mode(void *handle, const char *mode) {}
int csumo_model_unload(void *handle) { return 0; }
double csumo_var_get_time_double(void *handle) { return 0; }
int csumo_var_get_time_int(void *handle) { return 0; }
const char *csumo_var_get_dimension_variables(void *handle, const char *name, char delimiter) { return NULL; }
double csumo_var_get_pvtarray_pos(void *handle, int pos, int element) { return 0; }
int csumo_var_get_pvtarray_size(void *handle, const char *name) { return 1; }
int csumo_var_get_pvtarray_size_pos(void *handle, int pos) { return 1; }
double csumo_var_get_pvt_pos(void *handle, int pos) { return 0; }
long long csumo_var_get_int_pos(void *handle, int pos) { return 0; }
const char *csumo_model_get_variable_info_unit(void *handle, const char *name) { return NULL; }
const char *csumo_license_is_valid_details(void *handle) { return NULL; }
const char *csumo_license_machine_identification_code(void *handle) { return NULL; }
const char *csumo_license_get_licensetype(void *handle) { return NULL; }
const char *csumo_license_get_startdate(void *handle) { return NULL; }
const char *csumo_license_get_enddate(void *handle) { return NULL; }
int csumo_license_get_errorcode(void *handle) { return 0; }
int csumo_license_update_dongle(void *handle, const char *file) { return 1; }
int csumo_license_is_active(void *handle) { return 0; }
