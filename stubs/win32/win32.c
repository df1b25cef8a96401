/* Stand-in for Windows' clipboard and global memory (user32.dll, kernel32.dll), which Mono loads as
 * libuser32.so and libkernel32.so. The clipboard is a folder that processes share ($TAILFEATHER_CLIPBOARD,
 * default /tmp/tailfeather-clipboard), a file a format named by its number. OpenClipboard holds a lock
 * that other processes are refused while it lasts; CloseClipboard after a change tells each listener
 * window by the X ClientMessage that Mono posts to the window as WM_CLIPBOARDUPDATE.
 * Built with -DCLIP_MAIN it is `clip`, a command standing in for another app that uses the clipboard. */
#include <X11/Xlib.h>
#include <dirent.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { size_t size; unsigned char data[]; } Block;

void *GlobalAlloc(unsigned flags, size_t size) {
  Block *b = calloc(1, sizeof(Block) + size);
  if (b) b->size = size;
  return b;
}
void *GlobalLock(void *h) { return h ? ((Block *)h)->data : NULL; }
int GlobalUnlock(void *h) { return 0; } /* FALSE: no lock count is kept, so the block is unlocked */
void *GlobalFree(void *h) { free(h); return NULL; }
size_t GlobalSize(void *h) { return h ? ((Block *)h)->size : 0; }

static char *PathOf(const char *name) {
  static char path[4200];
  const char *dir = getenv("TAILFEATHER_CLIPBOARD");
  dir = dir ? dir : "/tmp/tailfeather-clipboard";
  mkdir(dir, 0777);
  snprintf(path, sizeof path, "%s/%s", dir, name);
  return path;
}
static char *FormatPath(unsigned format) { char name[16]; sprintf(name, "%u", format); return PathOf(name); }

static int lock = -1, changed, got_count;
static Block *got[64]; /* handles GetClipboardData gave out, valid until the clipboard closes */

int OpenClipboard(void *window) {
  int fd = lock >= 0 ? -1 : open(PathOf("lock"), O_CREAT | O_RDWR, 0666);
  if (fd < 0 || flock(fd, LOCK_EX | LOCK_NB) != 0) {
    if (fd >= 0) close(fd);
    return 0;
  }
  lock = fd;
  changed = 0;
  return 1;
}

int EmptyClipboard(void) {
  char dir[4200];
  strcpy(dir, PathOf(""));
  DIR *d = lock < 0 ? NULL : opendir(dir);
  if (!d) return 0;
  for (struct dirent *e; (e = readdir(d));)
    if (e->d_name[0] >= '0' && e->d_name[0] <= '9') unlink(PathOf(e->d_name));
  closedir(d);
  return changed = 1;
}

void *SetClipboardData(unsigned format, void *h) {
  FILE *f = lock < 0 || !h ? NULL : fopen(FormatPath(format), "wb");
  if (!f) return NULL;
  int ok = fwrite(((Block *)h)->data, 1, ((Block *)h)->size, f) == ((Block *)h)->size;
  ok &= fclose(f) == 0;
  if (!ok) return NULL;
  changed = 1;
  free(h); /* the clipboard owns the handle now; its bytes are in the file */
  return h;
}

void *GetClipboardData(unsigned format) {
  FILE *f = lock < 0 || got_count == 64 ? NULL : fopen(FormatPath(format), "rb");
  if (!f) return NULL;
  fseek(f, 0, SEEK_END);
  Block *b = GlobalAlloc(0, ftell(f));
  rewind(f);
  if (b && fread(b->data, 1, b->size, f) != b->size) b = GlobalFree(b);
  fclose(f);
  return b ? got[got_count++] = b : NULL;
}

int IsClipboardFormatAvailable(unsigned format) { return access(FormatPath(format), F_OK) == 0; }

/* Every process must give a name the same number, so the number is a hash of the name. */
unsigned RegisterClipboardFormatW(const uint16_t *name) {
  uint32_t hash = 2166136261u;
  while (*name) hash = (hash ^ *name++) * 16777619u;
  return 0xC000 + hash % 0x3FFF;
}

static void Listeners(unsigned long add, unsigned long remove) {
  unsigned long windows[64], w;
  int n = 0;
  FILE *f = fopen(PathOf("listeners"), "r");
  while (f && n < 63 && fscanf(f, "%lu", &w) == 1)
    if (w != remove && w != add) windows[n++] = w;
  if (f) fclose(f);
  if (add) windows[n++] = add;
  f = fopen(PathOf("listeners"), "w");
  for (int i = 0; f && i < n; i++) fprintf(f, "%lu\n", windows[i]);
  if (f) fclose(f);
}
int AddClipboardFormatListener(void *window) { Listeners((unsigned long)window, 0); return 1; }
int RemoveClipboardFormatListener(void *window) { Listeners(0, (unsigned long)window); return 1; }

static int Ignore(Display *d, XErrorEvent *e) { return 0; } /* a listener whose window is gone */

static void Notify(void) {
  Display *d = XOpenDisplay(NULL);
  FILE *f = d ? fopen(PathOf("listeners"), "r") : NULL;
  XErrorHandler old = XSetErrorHandler(Ignore);
  for (unsigned long w; f && fscanf(f, "%lu", &w) == 1;) {
    XEvent e = {0};
    e.xclient.type = ClientMessage;
    e.xclient.window = w;
    e.xclient.message_type = XInternAtom(d, "_SWF_PostMessageAtom", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = w;
    e.xclient.data.l[1] = 0x031D; /* WM_CLIPBOARDUPDATE */
    XSendEvent(d, w, False, 0, &e);
  }
  if (d) XSync(d, False);
  XSetErrorHandler(old);
  if (f) fclose(f);
  if (d) XCloseDisplay(d);
}

int CloseClipboard(void) {
  if (lock < 0) return 0;
  while (got_count) free(got[--got_count]);
  close(lock);
  lock = -1;
  if (changed) Notify();
  return 1;
}

#ifdef CLIP_MAIN
#include <locale.h>
#include <wchar.h>

static unsigned Register(const char *name) {
  uint16_t wide[128] = {0};
  for (int i = 0; name[i] && i < 127; i++) wide[i] = (unsigned char)name[i];
  return RegisterClipboardFormatW(wide);
}

static void Set(unsigned format, const void *data, size_t size) {
  Block *b = GlobalAlloc(0, size);
  memcpy(b->data, data, size);
  if (!SetClipboardData(format, b)) fprintf(stderr, "clip: format %u was not set\n", format);
}

static Block *ReadFile(const char *path) {
  FILE *f = strcmp(path, "-") ? fopen(path, "rb") : stdin;
  Block *b = GlobalAlloc(0, 0);
  for (int c; f && (c = getc(f)) != EOF; b->data[b->size++] = c)
    if ((b->size & (b->size - 1)) == 0 || b->size < 64) b = realloc(b, sizeof(Block) + 2 * b->size + 64);
  if (!f) perror(path), exit(1);
  return b;
}

int main(int argc, char **argv) {
  const char *names[] = {"PNG", "ExcludeClipboardContentFromMonitorProcessing", "CanIncludeInClipboardHistory"};
  const char *what = argc > 1 ? argv[1] : "";
  int copy = !strcmp(what, "text") || !strcmp(what, "private") || !strcmp(what, "bmp");
  if (((copy || !strcmp(what, "save")) && argc < 3 + !strcmp(what, "save")) || !*what) {
    fprintf(stderr, "usage: clip text WORDS|- | private WORDS | bmp FILE.bmp | show | save FORMAT FILE | hold SECONDS\n");
    return 2;
  }
  if (!OpenClipboard(NULL)) return fprintf(stderr, "clip: another app holds the clipboard\n"), 1;
  if (copy) EmptyClipboard();
  if (!strcmp(what, "bmp")) {
    Block *bmp = ReadFile(argv[2]);
    Set(8 /* CF_DIB */, bmp->data + 14, bmp->size - 14);
  } else if (copy) {
    setlocale(LC_ALL, "C.UTF-8");
    Block *utf8 = strcmp(argv[2], "-") ? NULL : ReadFile("-");
    const char *text = utf8 ? (utf8->data[utf8->size] = 0, (char *)utf8->data) : argv[2];
    size_t n = mbstowcs(NULL, text, 0), k = 0;
    wchar_t *wide = calloc(n + 1, sizeof(wchar_t));
    uint16_t *units = calloc(2 * n + 1, 2);
    mbstowcs(wide, text, n + 1);
    for (size_t i = 0; i < n; i++)
      if (wide[i] >= 0x10000) units[k++] = 0xD800 + ((wide[i] - 0x10000) >> 10), units[k++] = 0xDC00 + (wide[i] & 0x3FF);
      else units[k++] = wide[i];
    Set(13 /* CF_UNICODETEXT */, units, 2 * k + 2);
    if (!strcmp(what, "private")) Set(Register(names[1]), "", 0);
  } else if (!strcmp(what, "show")) {
    for (unsigned f = 1; f < 0x10000; f++) {
      Block *b = IsClipboardFormatAvailable(f) ? GetClipboardData(f) : NULL;
      if (!b) continue;
      const char *name = f == 8 ? "CF_DIB" : f == 13 ? "CF_UNICODETEXT" : f == 17 ? "CF_DIBV5" : "";
      for (int i = 0; i < 3; i++) if (f == Register(names[i])) name = names[i];
      printf("format %u %s: %zu bytes\n", f, name, b->size);
      if (f != 13) continue;
      setlocale(LC_ALL, "C.UTF-8");
      printf("text: \"");
      for (uint16_t *u = (uint16_t *)b->data; *u; u++)
        if (*u >= 0xD800 && *u < 0xDC00 && u[1]) printf("%lc", 0x10000 + ((u[0] - 0xD800) << 10) + (u[1] - 0xDC00)), u++;
        else if (*u == '\r' || *u == '\n') printf(*u == '\r' ? "\\r" : "\\n");
        else printf("%lc", (wint_t)*u);
      printf("\"\n");
    }
  } else if (!strcmp(what, "save")) {
    Block *b = GetClipboardData(atoi(argv[2]));
    FILE *f = b ? fopen(argv[3], "wb") : NULL;
    if (!f || fwrite(b->data, 1, b->size, f) != b->size) return fprintf(stderr, "clip: nothing saved\n"), 1;
    fclose(f);
  } else if (!strcmp(what, "hold")) {
    printf("holding the clipboard for %s s\n", argv[2] ? argv[2] : "10");
    fflush(stdout);
    Notify(); /* as an app would that copies, then opens the clipboard again at once */
    sleep(argv[2] ? atoi(argv[2]) : 10);
  }
  CloseClipboard();
  return 0;
}
#endif
