/*
 * Supplies the launcher's user-visible text in two languages from one lookup table keyed by short
 * identifiers. Callers choose the language by setting Lang, and each T call reads it at that
 * moment, so a switch affects every string fetched afterwards but not text already on screen.
 * Templates with placeholders are filled by the params overload through string.Format, and
 * FormatBytes turns byte counts into short size labels for messages.
 */
using System.Collections.Generic;

namespace VesperLauncher;

// Two-language UI. Russian is primary, English secondary. Switch at runtime via Lang.
// Unknown keys are returned as they are. {0}-style args are .NET format args.
public static class Strings
{
    /// <summary>
    /// Only the exact value "en" selects English; the comparison in T is case-sensitive, so "EN",
    /// null or any other value falls back to the Russian text.
    /// </summary>
    public static string Lang { get; set; } = "ru";

    /// <summary>
    /// Each entry pairs the Russian and English text of one key, and both halves of a templated key
    /// must use the same {n} placeholders because the same arguments are formatted into whichever
    /// half is chosen. The index initializer assigns through the dictionary's indexer, so a
    /// repeated key would silently replace the earlier entry instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, (string Ru, string En)> Table = new()
    {
        ["title"] = ("VESPER", "VESPER"),
        ["subtitle"] = ("Lineage II · High Five", "Lineage II · High Five"),
        ["news"] = ("Новости", "News"),
        ["play"] = ("ИГРАТЬ", "PLAY"),
        ["updateAndPlay"] = ("ОБНОВИТЬ", "UPDATE"),
        ["update"] = ("Проверить файлы", "Check files"),
        ["register"] = ("Регистрация", "Register"),
        ["site"] = ("Сайт", "Website"),
        ["folder"] = ("Папка клиента", "Client folder"),
        ["langBtn"] = ("English", "Русский"),
        ["cancel"] = ("Отмена", "Cancel"),

        ["status"] = ("Сервер", "Server"),
        ["statusUnknown"] = ("Проверка...", "Checking..."),
        ["statusOnline"] = ("Работает", "Online"),
        ["statusPartial"] = ("Частично доступен", "Partially available"),
        ["statusOffline"] = ("Недоступен", "Offline"),
        ["players"] = ("Игроков онлайн: {0}", "Players online: {0}"),
        ["clientPath"] = ("Клиент: {0}", "Client: {0}"),
        ["clientNone"] = ("Клиент: не выбран", "Client: not selected"),
        ["ready"] = ("Готово", "Ready"),

        ["pickIntro"] = ("Укажите папку клиента Lineage II, в которой есть подпапка «system» (с файлом L2run.exe).",
                         "Select the Lineage II client folder that contains the \"system\" subfolder (with L2run.exe)."),
        ["pickTitle"] = ("Папка клиента Lineage II", "Lineage II client folder"),
        ["pickBad"] = ("В выбранной папке нет подпапки «system». Выберите корневую папку клиента.",
                       "The selected folder has no \"system\" subfolder. Pick the client root folder."),
        ["needClient"] = ("Сначала выберите папку клиента.", "Please select the client folder first."),

        ["checking"] = ("Проверка файлов...", "Checking files..."),
        ["hashing"] = ("Проверка: {0}", "Verifying: {0}"),
        ["downloading"] = ("Загрузка {0} ({1}/{2})", "Downloading {0} ({1}/{2})"),
        ["upToDate"] = ("Файлы актуальны.", "Files are up to date."),
        ["noManifest"] = ("На сервере пока нет списка обновлений.", "The server has no update manifest yet."),
        ["offline"] = ("Нет связи с сервером обновлений: {0}", "Cannot reach the update server: {0}"),
        ["badManifest"] = ("Список обновлений отклонён (небезопасен или повреждён): {0}",
                           "Update manifest rejected (unsafe or corrupt): {0}"),
        ["updateNeeded"] = ("Нужно обновить файлов: {0} ({1}).", "Files to update: {0} ({1})."),
        ["updateDone"] = ("Обновление завершено.", "Update complete."),
        ["updateFailed"] = ("Ошибка обновления: {0}", "Update failed: {0}"),
        ["updateCancelled"] = ("Обновление отменено.", "Update cancelled."),
        ["msxml4Ask"] = ("Нужно один раз разрешить системный компонент MSXML (без него некоторые действия с предметами крашат игру). Сейчас Windows спросит разрешение — подтвердите запрос.",
                         "A one-time system permission is needed for the MSXML component (without it, some item actions crash the game). Windows will now ask for permission — please accept it."),

        ["offlinePlay"] = ("Сервер обновлений недоступен, запуск с текущими файлами.", "Update server unreachable, launching with current files."),
        ["exeMissing"] = ("Не найден файл {0}. Проверьте папку клиента или обновите файлы.",
                          "File not found: {0}. Check the client folder or update the files."),
        ["resolveFail"] = ("Не удалось определить IPv4-адрес сервера «{0}».",
                           "Could not resolve an IPv4 address for \"{0}\"."),
        ["launchFail"] = ("Не удалось запустить игру: {0}", "Could not start the game: {0}"),
        ["needAdmin"] = ("Игре нужны права администратора, а запрос Windows был отклонён. Нажмите «Играть» ещё раз и подтвердите запрос.",
                         "The game needs administrator rights and the Windows prompt was declined. Press Play again and accept the prompt."),
        ["launched"] = ("Игра запущена.", "Game started."),
        ["minTray"] = ("Сворачивать в трей при запуске игры", "Minimize to tray when the game starts"),
        ["trayTip"] = ("Vesper — игра запущена", "Vesper — game running"),
        ["trayOpen"] = ("Открыть лаунчер", "Open launcher"),
        ["trayExit"] = ("Выход", "Exit"),
        ["gameExited"] = ("Игра закрыта.", "Game closed."),
        ["exitedEarly"] = ("Игра завершилась сразу после запуска (код {0}).", "The game exited right after starting (code {0})."),
        ["more"] = ("Подробнее", "More"),
        ["error"] = ("Ошибка", "Error"),

        ["selfUpdateAsk"] = ("Вышла новая версия лаунчера {0} (у вас {1}). Скачать и установить сейчас? Лаунчер перезапустится.",
                             "A new launcher version {0} is available (you have {1}). Download and install now? The launcher will restart."),
        ["selfUpdateDownloading"] = ("Загрузка обновления лаунчера...", "Downloading launcher update..."),
        ["selfUpdateFailed"] = ("Не удалось обновить лаунчер: {0}\n\nМожно скачать новую версию вручную на сайте.",
                                "Could not update the launcher: {0}\n\nYou can download the new version manually from the website."),
        ["selfUpdateApplying"] = ("Установка обновления, лаунчер сейчас перезапустится...", "Installing update, the launcher will restart now..."),

        ["newsPh1Title"] = ("Добро пожаловать на Vesper", "Welcome to Vesper"),
        ["newsPh1Text"] = ("Новости сервера появятся здесь. Следите за обновлениями на сайте.",
                           "Server news will appear here. Watch the website for updates."),
        ["newsPh2Title"] = ("Как начать", "Getting started"),
        ["newsPh2Text"] = ("Зарегистрируйте аккаунт на сайте, проверьте файлы клиента и нажмите «Играть».",
                           "Register an account on the website, check your client files and press Play."),
    };

    /// <summary>
    /// Resolves a key to the half of its pair picked by the current Lang. For example, T("play")
    /// gives "ИГРАТЬ" by default and "PLAY" once Lang is "en".
    /// </summary>
    public static string T(string key)
    {
        // Returning the key keeps a mistyped or missing key visible on screen as its raw
        // identifier rather than failing the caller.
        if (!Table.TryGetValue(key, out var v)) return key;
        return Lang == "en" ? v.En : v.Ru;
    }

    /// <summary>
    /// Looks up the template first and then formats it. For example, T("downloading", "a.dat", 3,
    /// 10) in English yields "Downloading a.dat (3/10)". If a template names a placeholder index
    /// beyond the supplied arguments, string.Format throws a FormatException.
    /// </summary>
    public static string T(string key, params object[] args) => string.Format(T(key), args);

    /// <summary>
    /// Converts a byte count to a readable size by dividing by 1024 per unit step, from B up to GB.
    /// </summary>
    public static string FormatBytes(long b)
    {
        string[] u = ["B", "KB", "MB", "GB"];
        double d = b;
        int i = 0;
        // The index cap stops scaling at GB, so larger sizes stay in GB; 2 TB shows as "2048 GB".
        // Values below 1024, including negative ones, never enter the loop.
        while (d >= 1024 && i < u.Length - 1) { d /= 1024; i++; }
        // Sizes under one kilobyte print the original integer with no decimals. Otherwise one
        // optional decimal is kept: 1536 gives d = 1.5 and i = 1, so "1.5 KB", while 1048576 gives
        // "1 MB" because the # digit drops a trailing zero. Interpolation uses the current
        // culture, so the decimal separator may be a comma.
        return i == 0 ? $"{b} B" : $"{d:0.#} {u[i]}";
    }
}
