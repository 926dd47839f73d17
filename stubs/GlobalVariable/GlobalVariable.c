/*
 * 替身 (stand-in): MultiCharts 的 GlobalVariable.dll.
 * 只有 UseGvData 的部位方法用到的具名整數、浮點數與字串 (GV_SetNamed* / GV_GetNamed*);
 * 值存在本行程內, 名稱不存在時傳回呼叫者給的錯誤值.
 * 編成 libGlobalVariable.so, Mono 以此載入 "GlobalVariable.dll".
 */
#include <stdlib.h>
#include <string.h>

#define NAME_MAX_COUNT 3000

typedef struct
{
    char *name;
    int i;
    double d;
    char *s;
} GvEntry;

static GvEntry Ints[NAME_MAX_COUNT], Doubles[NAME_MAX_COUNT], Strings[NAME_MAX_COUNT];
static int IntCount, DoubleCount, StringCount;
static char ErrorString[1024];

/* 找名稱的編號; create 時沒有就新增, 滿了傳回 -1 */
static int find(GvEntry *table, int *count, const char *name, int create)
{
    int n;
    for (n = 0; n < *count; n++)
        if (strcmp(table[n].name, name) == 0)
            return n;
    if (!create || *count >= NAME_MAX_COUNT)
        return -1;
    table[*count].name = strdup(name);
    return (*count)++;
}

int GV_SetNamedInt(const char *name, int value)
{
    int n = find(Ints, &IntCount, name, 1);
    if (n >= 0)
        Ints[n].i = value;
    return n;
}

int GV_GetNamedInt(const char *name, int errorCode)
{
    int n = find(Ints, &IntCount, name, 0);
    return n < 0 ? errorCode : Ints[n].i;
}

int GV_SetNamedDouble(const char *name, double value)
{
    int n = find(Doubles, &DoubleCount, name, 1);
    if (n >= 0)
        Doubles[n].d = value;
    return n;
}

double GV_GetNamedDouble(const char *name, double errorCode)
{
    int n = find(Doubles, &DoubleCount, name, 0);
    return n < 0 ? errorCode : Doubles[n].d;
}

int GV_SetNamedString(const char *name, const char *value)
{
    int n = find(Strings, &StringCount, name, 1);
    if (n >= 0)
    {
        free(Strings[n].s);
        Strings[n].s = strdup(value ? value : "");
    }
    return n;
}

/* 傳回的字串在下次呼叫前有效 */
const char *GV_GetNamedString(const char *name, const char *errorCode)
{
    int n = find(Strings, &StringCount, name, 0);
    if (n >= 0)
        return Strings[n].s;
    strncpy(ErrorString, errorCode ? errorCode : "", sizeof(ErrorString) - 1);
    return ErrorString;
}
