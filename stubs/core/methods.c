/*
 * STAND-IN for the native Core: the simulated server's method handlers (the Add method, the
 * alarm's condition and shelving methods, ConditionRefresh, the FileType methods) and its alarm
 * evaluation (see ../shared/STANDIN.md).
 */
#include "server.h"

method_fn methods_find(const char *name) { (void)name; return 0; }
void alarm_on_value(node_t *n) { (void)n; }
void alarm_tick(int64_t now) { (void)now; }
