/* Stand-in for forest.dll, the native random-forest library (Windows, another product's) that
   NGAV's ML validation calls. It reads the plain-text forest that forest.out holds:
     "tree" starts a tree; each following line is one node, numbered from 0 within its tree:
       split FEATURE THRESHOLD LEFT RIGHT   feature value <= THRESHOLD goes to node LEFT, else RIGHT
       leaf P                               P: probability of class 1
     '#' starts a comment line.
   predict_proba gives, per sample, [1 - p, p], p being the mean over the trees of the leaf
   reached. Error codes: 1 file not readable, 2 bad line, 3 bad node reference, 4 no memory,
   5 bad arguments. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int feature; double threshold; int left, right; double p; } node_t;
typedef struct { node_t *nodes; int count, cap; } tree_t;
typedef struct { tree_t *trees; int count; } forest_t;

void forest_free(forest_t *forest)
{
    if (!forest) return;
    for (int i = 0; i < forest->count; i++) free(forest->trees[i].nodes);
    free(forest->trees);
    free(forest);
}

static node_t *add_node(tree_t *tree)
{
    if (tree->count == tree->cap) {
        int cap = tree->cap ? tree->cap * 2 : 8;
        node_t *nodes = realloc(tree->nodes, cap * sizeof(node_t));
        if (!nodes) return NULL;
        tree->nodes = nodes;
        tree->cap = cap;
    }
    return &tree->nodes[tree->count++];
}

/* path: UTF-16, as the caller marshals LPWStr; only ASCII paths are taken. */
forest_t *forest_init(const uint16_t *path, int *err)
{
    char name[4096];
    size_t n = 0;
    while (path[n] && n < sizeof(name) - 1) { name[n] = (char)path[n]; n++; }
    name[n] = 0;

    FILE *file = fopen(name, "r");
    if (!file) { *err = 1; return NULL; }
    forest_t *forest = calloc(1, sizeof(forest_t));
    char line[512];
    *err = 0;
    while (!*err && fgets(line, sizeof(line), file)) {
        char word[16];
        if (sscanf(line, "%15s", word) != 1 || word[0] == '#') continue;
        if (!strcmp(word, "tree")) {
            tree_t *trees = realloc(forest->trees, (forest->count + 1) * sizeof(tree_t));
            if (!trees) { *err = 4; break; }
            forest->trees = trees;
            memset(&trees[forest->count++], 0, sizeof(tree_t));
            continue;
        }
        node_t *node = forest->count ? add_node(&forest->trees[forest->count - 1]) : NULL;
        if (!node) { *err = forest->count ? 4 : 2; break; }
        if (!strcmp(word, "split")
            && sscanf(line, "%*s %d %lf %d %d", &node->feature, &node->threshold, &node->left, &node->right) == 4)
            continue;
        node->feature = -1;
        if (!strcmp(word, "leaf") && sscanf(line, "%*s %lf", &node->p) == 1) continue;
        *err = 2;
    }
    fclose(file);
    for (int t = 0; !*err && t < forest->count; t++) {
        tree_t *tree = &forest->trees[t];
        if (!tree->count) *err = 3;
        for (int i = 0; i < tree->count; i++)
            if (tree->nodes[i].feature >= 0 && (tree->nodes[i].left <= i || tree->nodes[i].left >= tree->count
                || tree->nodes[i].right <= i || tree->nodes[i].right >= tree->count)) *err = 3;
    }
    if (!*err && !forest->count) *err = 2;
    if (*err) { forest_free(forest); return NULL; }
    return forest;
}

int predict_proba(forest_t *forest, double *results, const double *features, size_t samples, size_t count)
{
    if (!forest || !results || !features) return 5;
    for (size_t s = 0; s < samples; s++) {
        const double *x = features + s * count;
        double sum = 0;
        for (int t = 0; t < forest->count; t++) {
            const tree_t *tree = &forest->trees[t];
            int i = 0;
            while (tree->nodes[i].feature >= 0) {
                const node_t *node = &tree->nodes[i];
                if ((size_t)node->feature >= count) return 5;
                i = x[node->feature] <= node->threshold ? node->left : node->right;
            }
            sum += tree->nodes[i].p;
        }
        results[2 * s] = 1 - sum / forest->count;
        results[2 * s + 1] = sum / forest->count;
    }
    return 0;
}
