/*
 * STAND-IN for the native chart engine (linked into the same sylerex_abi library as the Core
 * stand-in). The real engine renders the chart and runs chart scripts and backtest sessions; it
 * can't be had here. This file answers only the script calls that the app's tests reach, with the
 * signatures JalroLia.ChartEngineInterop declares (cdecl, UTF-8 strings, returned strings malloc'd
 * and released by mfx_string_free). It reads a script no further than its declaration:
 *   a source calling strategy( is a strategy, one calling indicator( an indicator, and any other
 *   source gets one error diagnostic at 1:1.
 *   mfx_script_compile          -> {"ok":true,"verdict":"clean","diagnostics":[]} or ok false with the error
 *   mfx_script_session_open     -> a session for any source (NULL only for a NULL source)
 *   mfx_script_session_report   -> {"strategy":{},"diagnostics":[]} for a strategy, the error otherwise
 *   mfx_script_session_set_candles stores the candle count
 *   mfx_script_session_run      -> ran to the window's end (at most the candle count), no intents
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    double time, open, high, low, close, volume;
    uint8_t is_open;
} mfx_candle;

typedef struct {
    int kind;              /* 0 neither declaration, 1 indicator, 2 strategy */
    size_t candles;
} session;

static const char *NoDeclaration =
    "{\"severity\":\"error\",\"line\":1,\"col\":1,\"message\":\"The script declares neither indicator() nor strategy().\"}";

static int kind_of(const char *source)
{
    if (strstr(source, "strategy(")) return 2;
    return strstr(source, "indicator(") ? 1 : 0;
}

static char *text(const char *format, ...)
{
    char buffer[512];
    va_list args;
    va_start(args, format);
    vsnprintf(buffer, sizeof buffer, format, args);
    va_end(args);
    return strdup(buffer);
}

void mfx_string_free(char *value)
{
    free(value);
}

char *mfx_script_compile(const char *source)
{
    if (kind_of(source) == 0) return text("{\"ok\":false,\"diagnostics\":[%s]}", NoDeclaration);
    return text("{\"ok\":true,\"verdict\":\"clean\",\"diagnostics\":[]}");
}

void *mfx_script_session_open(const char *source, const char *inputs, const char *host)
{
    (void)inputs;
    (void)host;
    if (source == NULL) return NULL;
    session *opened = calloc(1, sizeof *opened);
    if (opened != NULL) opened->kind = kind_of(source);
    return opened;
}

char *mfx_script_session_report(void *handle)
{
    session *s = handle;
    if (s->kind == 2) return text("{\"strategy\":{},\"diagnostics\":[]}");
    return s->kind == 1 ? text("{\"diagnostics\":[]}") : text("{\"diagnostics\":[%s]}", NoDeclaration);
}

void mfx_script_session_set_candles(void *handle, const mfx_candle *candles, size_t count)
{
    (void)candles;
    ((session *)handle)->candles = count;
}

char *mfx_script_session_run(void *handle, uint32_t window_from, uint32_t window_to, const char *window_json)
{
    (void)window_from;
    (void)window_json;
    session *s = handle;
    size_t ran_to = window_to < s->candles ? window_to : s->candles;
    return text("{\"ranTo\":%zu,\"intents\":[],\"requests\":[],\"errors\":[]}", ran_to);
}

void mfx_script_session_close(void *handle)
{
    free(handle);
}
