/*
 * 대역(stand-in): 델타 패치 적용기 DLL\Apply_DLL_Release.dll.
 * 진짜 적용기는 구할 수 없으므로, stubs/cdn 의 생성기가 쓰는 대역 패치 형식을 적용한다:
 *   "FSPATCH1\n" + 대상 상대 경로 + "\n" + 새 파일 내용
 * MainWindow 의 선언대로 내보낸다:
 *   int DLL_Main(IntPtr[] {patchPath, applyPath})       0: 성공, 음수: 실패
 *   void RegisterProgressCallback(cdecl (patchType, curStep, totalStep))
 * 진행 상황: patchType 1 = 새 파일 만들기, 2 = 대상에 적용.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <windows.h>

#define PATCH_MAGIC "FSPATCH1\n"
#define CHUNK_SIZE 65536

typedef void (__cdecl *ProgressCallback)(int patchType, int curStep, int totalStep);

static ProgressCallback progress;

__declspec(dllexport) void __cdecl RegisterProgressCallback(ProgressCallback callback)
{
    progress = callback;
}

static void report(int patchType, int curStep, int totalStep)
{
    if (progress)
        progress(patchType, curStep, totalStep);
}

static char *read_all(const char *path, long *size)
{
    FILE *file = fopen(path, "rb");
    char *data = NULL;
    if (!file)
        return NULL;
    if (fseek(file, 0, SEEK_END) == 0 && (*size = ftell(file)) >= 0 && fseek(file, 0, SEEK_SET) == 0)
    {
        data = malloc(*size + 1);
        if (data && fread(data, 1, *size, file) != (size_t)*size)
        {
            free(data);
            data = NULL;
        }
    }
    fclose(file);
    return data;
}

/* params[0]: 패치 파일, params[1]: 적용할 폴더 (끝에 '\' 포함) */
__declspec(dllexport) int DLL_Main(char **params)
{
    long size = 0;
    char *patch = read_all(params[0], &size);
    size_t magic = strlen(PATCH_MAGIC);
    char *target, *end, *content;
    char targetPath[MAX_PATH], tempPath[MAX_PATH];
    long length, written = 0;
    int chunks, chunk = 0, ok = 1;
    FILE *out;

    if (!patch)
        return -1;
    end = (size_t)size > magic && memcmp(patch, PATCH_MAGIC, magic) == 0 ? memchr(patch + magic, '\n', size - magic) : NULL;
    if (!end || end == patch + magic)
    {
        free(patch);
        return -2;
    }
    *end = '\0';
    target = patch + magic;
    content = end + 1;
    length = size - (content - patch);
    if (snprintf(targetPath, MAX_PATH, "%s%s", params[1], target) >= MAX_PATH
        || snprintf(tempPath, MAX_PATH, "%s.new", targetPath) >= MAX_PATH)
    {
        free(patch);
        return -3;
    }

    /* 1: 새 파일을 만든다 */
    chunks = length > 0 ? (int)((length + CHUNK_SIZE - 1) / CHUNK_SIZE) : 1;
    out = fopen(tempPath, "wb");
    if (!out)
    {
        free(patch);
        return -4;
    }
    do
    {
        long part = length - written < CHUNK_SIZE ? length - written : CHUNK_SIZE;
        ok = fwrite(content + written, 1, part, out) == (size_t)part;
        written += part;
        report(1, ++chunk, chunks);
    } while (ok && written < length);
    ok = fclose(out) == 0 && ok;
    free(patch);

    /* 2: 대상에 적용한다 */
    if (!ok || !MoveFileExA(tempPath, targetPath, MOVEFILE_REPLACE_EXISTING))
    {
        DeleteFileA(tempPath);
        return -5;
    }
    report(2, 1, 1);
    return 0;
}
