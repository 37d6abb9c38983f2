// Stand-in for the two Windows unwind-table calls the plugin's NativeCode uses (kernel32.dll):
// RtlAddFunctionTable registers a table of function entries at an image base, and
// RtlLookupFunctionEntry finds the entry whose code range covers an address.
#include <stdint.h>
#include <stdlib.h>
#include <pthread.h>

// The x64 RUNTIME_FUNCTION: begin and end are 32-bit offsets from the table's image base.
typedef struct
{
    uint32_t BeginAddress;
    uint32_t EndAddress;
    uint32_t UnwindData;
} RUNTIME_FUNCTION;

// One registered table; as on Windows, the caller keeps the entries alive.
typedef struct
{
    RUNTIME_FUNCTION *entries;
    uint32_t count;
    uint64_t base;
} Table;

static Table *tables;
static size_t table_count, table_room;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

unsigned char RtlAddFunctionTable(RUNTIME_FUNCTION *table, uint32_t count, uint64_t baseAddress)
{
    pthread_mutex_lock(&lock);
    if (table_count == table_room)
    {
        size_t room = table_room ? table_room * 2 : 64;
        Table *grown = realloc(tables, room * sizeof(Table));
        if (grown == NULL) { pthread_mutex_unlock(&lock); return 0; }
        tables = grown;
        table_room = room;
    }
    tables[table_count].entries = table;
    tables[table_count].count = count;
    tables[table_count].base = baseAddress;
    table_count++;
    pthread_mutex_unlock(&lock);
    return 1;
}

// The entry covering controlPc, or NULL. Where entries overlap, the one starting closest
// below the address wins, so an address that starts a function finds that function.
RUNTIME_FUNCTION *RtlLookupFunctionEntry(uint64_t controlPc, uint64_t *imageBase, void *historyTable)
{
    (void)historyTable;
    RUNTIME_FUNCTION *found = NULL;
    uint64_t found_begin = 0, found_base = 0;
    pthread_mutex_lock(&lock);
    for (size_t t = 0; t < table_count; t++)
    {
        for (uint32_t i = 0; i < tables[t].count; i++)
        {
            RUNTIME_FUNCTION *entry = &tables[t].entries[i];
            uint64_t begin = tables[t].base + entry->BeginAddress;
            uint64_t end = tables[t].base + entry->EndAddress;
            if (controlPc >= begin && controlPc < end && (found == NULL || begin > found_begin))
            {
                found = entry;
                found_begin = begin;
                found_base = tables[t].base;
            }
        }
    }
    pthread_mutex_unlock(&lock);
    if (imageBase != NULL) *imageBase = found != NULL ? found_base : 0;
    return found;
}
