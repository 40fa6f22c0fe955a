/* Stand-in for SA\predict.dll, the static-analysis model's predictor ("blender light", another
   product's native library). blender_light_init reads a model in this stand-in's own text format:
       version <model version>
       rule <verdict> <feature><op><number> ...   (op: >= <= > < =; all conditions must hold)
       default <verdict>
   Blank lines and lines starting with # are skipped. blender_light_predict takes the feature JSON
   of report.dll and gives the verdict (0 benign, 1 low, 2 medium, 3 high) of the first rule that
   matches, else the default; a feature the rules name and the JSON lacks is an error (-1). Return
   codes: 0 success, 999 failure. */
#include <stdio.h>
#include <string.h>
#include "sa_utf16.h"

#define SA_SUCCESS 0
#define SA_FAILED 999
#define MAX_RULES 32
#define MAX_CONDS 8

/* Reads a decimal number ("-12", "7.125") at s the same in every locale; *end is set past it,
   or to s if there is none. */
static double parse_number(const char *s, const char **end)
{
    const char *p = s;
    double sign = 1, v = 0, scale = 1;
    int digits = 0;
    if (*p == '-') { sign = -1; p++; }
    for (; *p >= '0' && *p <= '9'; p++, digits++) v = v * 10 + (*p - '0');
    if (*p == '.')
        for (p++; *p >= '0' && *p <= '9'; p++, digits++) v += (*p - '0') * (scale /= 10);
    *end = digits ? p : s;
    return sign * v;
}

typedef struct { char feature[32]; char op[3]; double value; } condition;
typedef struct { int verdict; int count; condition conds[MAX_CONDS]; } rule;
typedef struct { char version[128]; int rule_count; rule rules[MAX_RULES]; int default_verdict; } model;

static int parse_condition(const char *text, condition *c)
{
    size_t name_len = strcspn(text, "<>=");
    size_t op_len = strspn(text + name_len, "<>=");
    const char *end;
    if (name_len == 0 || name_len >= sizeof c->feature || op_len == 0 || op_len > 2)
        return 0;
    memcpy(c->feature, text, name_len);
    c->feature[name_len] = 0;
    memcpy(c->op, text + name_len, op_len);
    c->op[op_len] = 0;
    c->value = parse_number(text + name_len + op_len, &end);
    return end != text + name_len + op_len && *end == 0;
}

static int parse_model(FILE *f, model *m)
{
    char line[512], *word, *save;
    int has_version = 0, has_default = 0;
    while (fgets(line, sizeof line, f)) {
        if (!(word = strtok_r(line, " \t\r\n", &save)) || word[0] == '#')
            continue;
        if (strcmp(word, "version") == 0 && (word = strtok_r(NULL, "\r\n", &save))) {
            snprintf(m->version, sizeof m->version, "%s", word);
            has_version = 1;
        } else if (strcmp(word, "default") == 0 && (word = strtok_r(NULL, " \t\r\n", &save))) {
            m->default_verdict = atoi(word);
            has_default = 1;
        } else if (strcmp(word, "rule") == 0 && m->rule_count < MAX_RULES && (word = strtok_r(NULL, " \t\r\n", &save))) {
            rule *r = &m->rules[m->rule_count++];
            r->verdict = atoi(word);
            while ((word = strtok_r(NULL, " \t\r\n", &save)))
                if (r->count == MAX_CONDS || !parse_condition(word, &r->conds[r->count++]))
                    return 0;
        } else {
            return 0;
        }
    }
    return has_version && has_default;
}

void *blender_light_init(const uint16_t *model_path, int *error_code)
{
    char *file_name = sa_utf16_to_utf8(model_path);
    FILE *f = file_name ? fopen(file_name, "r") : NULL;
    model *m = calloc(1, sizeof(model));
    free(file_name);
    *error_code = SA_FAILED;
    if (f && m && parse_model(f, m))
        *error_code = SA_SUCCESS;
    if (f)
        fclose(f);
    if (*error_code != SA_SUCCESS) {
        free(m);
        return NULL;
    }
    return m;
}

void blender_light_free(void *blender)
{
    free(blender);
}

/* The number after "name": in the JSON; 0 when the JSON has no such member. */
static int feature_value(const char *json, const char *name, double *value)
{
    char key[40];
    const char *p, *end;
    snprintf(key, sizeof key, "\"%s\"", name);
    if (!(p = strstr(json, key)))
        return 0;
    for (p += strlen(key); *p == ' ' || *p == ':'; p++)
        ;
    *value = parse_number(p, &end);
    return end != p;
}

static int holds(const condition *c, double v)
{
    if (strcmp(c->op, ">=") == 0) return v >= c->value;
    if (strcmp(c->op, "<=") == 0) return v <= c->value;
    if (strcmp(c->op, ">") == 0) return v > c->value;
    if (strcmp(c->op, "<") == 0) return v < c->value;
    return strcmp(c->op, "=") == 0 && v == c->value;
}

int blender_light_predict(void *blender, const char *json, uint32_t json_len, int *verdict, void **opaque, uint32_t *opaque_len)
{
    model *m = blender;
    int matched = 0;
    *verdict = -1;
    if (!m || !json)
        return SA_FAILED;
    char *features = strndup(json, json_len);
    for (int i = 0; i < m->rule_count && !matched; i++) {
        int all = 1;
        for (int c = 0; c < m->rules[i].count && all; c++) {
            double v;
            if (!feature_value(features, m->rules[i].conds[c].feature, &v)) {
                free(features);
                return SA_FAILED;
            }
            all = holds(&m->rules[i].conds[c], v);
        }
        if (all)
            matched = i + 1;
    }
    free(features);
    *verdict = matched ? m->rules[matched - 1].verdict : m->default_verdict;
    *opaque = malloc(32);
    *opaque_len = (uint32_t)snprintf(*opaque, 32, "{\"rule\":%d}", matched);
    return SA_SUCCESS;
}

int blender_light_predict_free_opaque(void *opaque, uint32_t opaque_len)
{
    free(opaque);
    return SA_SUCCESS;
}

const char *blender_light_version(void)
{
    return "predict stand-in 1.0";
}

int blender_light_model_version(void *blender, char *model_version, uint32_t model_version_len)
{
    model *m = blender;
    if (model_version_len == 0)
        return SA_FAILED;
    snprintf(model_version, model_version_len, "%s", m ? m->version : "");
    return m ? SA_SUCCESS : SA_FAILED;
}
