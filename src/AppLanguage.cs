/*
 * Chooses between Russian and English for the interface and translates Russian interface strings
 * into English when English is active. The choice comes from a stored preference of "en", "ru" or
 * "system", kept as a short text file in the user's local application data. A "system" preference
 * follows the two-letter language code of the current UI culture, and Russian is the only code
 * that keeps the Russian interface. Initialize reads the file and sets the English flag once. T
 * then looks each Russian string up in a fixed table and returns the input itself when there is no
 * match. Save writes a new preference through a temporary file and updates Preference, but it does
 * not change the flag that T reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DesktopFir {
    /// <summary>
    /// All state lives in two static fields shared by the whole process, so every caller sees the
    /// same language. Nothing here locks those fields. Initialize is expected to run before the
    /// rest of the interface starts asking T for text, because until then the defaults below decide
    /// the result.
    /// </summary>
    internal static class AppLanguage {
        /// <summary>
        /// Normalize maps every unknown, empty or missing value to this constant. As a result,
        /// Preference and the file written by SavePreference only ever hold "en", "ru" or this
        /// word.
        /// </summary>
        internal const string SystemPreference = "system";
        /// <summary>
        /// This is false until Initialize runs, so any text requested before then comes back in
        /// Russian. Only Initialize assigns it; Save does not. A saved change therefore shows up in
        /// T only after Initialize is called again, for example on the next start.
        /// </summary>
        private static bool english;
        /// <summary>
        /// Starts at the system setting so that Preference reports a valid value even if Initialize
        /// is never called. LoadPreference and Save only ever store normalized values here.
        /// </summary>
        private static string preference = SystemPreference;
        /// <summary>
        /// Maps exact Russian interface text to its English counterpart. Ordinal comparison means a
        /// key matches only with identical case, spacing, punctuation and line breaks. This matters
        /// for fragments with leading or trailing spaces, such as " из ", which are meant to be
        /// joined to other text. The collection initializer calls Add for each pair, so a key
        /// entered twice would throw while the class is being initialized, and every later use of
        /// the class would then fail. The table is filled once here and never modified afterwards,
        /// so lookups only read it.
        /// </summary>
        private static readonly Dictionary<string, string> translations = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "Показывать в полноэкранном режиме", "Show in fullscreen mode" },
            { "Снег на ёлке", "Snow on the tree" },
            { "Отключить лицензию на этом компьютере? Оформление сохранится. Для отключения нужен интернет.", "Deactivate the license on this computer? Your decorations will be kept. An internet connection is required." },
            { "Устройство отключено. Место свободно.", "Device deactivated. The license slot is available." },
            { "Настройка вида", "Appearance adjustments" },
            { "Да", "Yes" }, { "Нет", "No" },
            { "Тема оформления", "Appearance" },
            { "Автозапуск", "Start automatically" },
            { "Запускать Снежно при входе в Windows", "Start Rendano when signing in to Windows" },
            { "Не удалось изменить автозапуск. Проверьте настройки Windows и другие установки Снежно.", "Could not change automatic startup. Check Windows settings and other Rendano installations." },
            { "Настройки автозапуска Windows недоступны.", "Windows startup settings are unavailable." },
            { "Проверять обновления автоматически", "Check for updates automatically" },
            { "Скачать и установить", "Download and install" },
            { "Снежно", "Rendano" },
            { "Что нового", "What’s new" },
            { "Скачать", "Download" },
            { "Загружаем список изменений…", "Loading release notes…" },
            { "Список изменений для этой версии недоступен.", "Release notes are unavailable for this version." },
            { "Не удалось подключиться к серверу обновлений. Проверьте интернет и попробуйте ещё раз.", "Could not connect to the update server. Check your connection and try again." },
            { "Сервер обновлений временно занят. Попробуйте позже.", "The update server is busy. Try again later." },
            { "Доступно обновление ", "Update available " },
            { "Нажмите, чтобы обновить сейчас", "Click to update now" },
            { "Закрыть уведомление", "Dismiss notification" },
            { "Не удалось сохранить настройку обновлений.", "Could not save the update preference." },
            { "Приложение", "App" },
            { "Режим отрисовки", "Rendering mode" },
            { "Показать ключ", "Show key" }, { "Скрыть ключ", "Hide key" },
            { "Управление лицензией", "Manage license" },
            { "В рабочей сборке доступен просмотр настроек. Для проверки установки обновления запустите отдельный тест обновлений.", "This preview lets you review settings. Use the separate update test to try installing an update." },
            { "Как в системе", "Use system setting" }, { "Светлая", "Light" }, { "Тёмная", "Dark" },
            { "Не удалось сохранить настройку темы.", "Could not save the appearance setting." },
            { "Свободно мест: ", "Available devices: " }, { " из ", " of " },
            { "Данные на момент проверки: ", "As of the last check: " },
            { "Бессрочная лицензия", "Perpetual license" },
            { "Этот ПК", "This PC" }, { "Дайте имя этому компьютеру", "Name this computer" },
            { "Сохранить и продолжить", "Save and continue" }, { "Изменить имя", "Rename" }, { "Управлять устройствами", "Manage devices" },
            { "Открыть кабинет покупателя", "Open customer account" },
            { "Введите имя компьютера от 1 до 64 символов в одну строку.", "Enter a computer name of 1 to 64 characters on one line." },
            { "Не удалось сохранить имя. Проверьте интернет и повторите попытку.", "Could not save the name. Check your connection and try again." },
            { "Не удалось открыть кабинет. Адрес: https://api.rendano.ru/devices", "Could not open device management. Go to https://api.snowfall-app.example/devices." },
            { "Этот ПК отключён в кабинете. Чтобы подключить его снова, нажмите «Активировать».", "This PC was disconnected from the account. Select Activate to reconnect it." },
            { "Снегопад выключен", "Snowfall is off" }, { "ожидание частиц", "waiting for particles" }, { "CPU · ограниченный пул частиц", "CPU · limited particle pool" }, { " · экономия ресурсов", " · saving resources" }, { " · гирлянды на окнах", " · window lights" }, { " · только снег с ёлки", " · tree snow only" }, { "Снегопад остановлен: ", "Snowfall stopped: " }, { "Не удалось создать поверхность снега.", "Could not create the snow surface." }, { "\nЧастиц: ", "\nParticles: " }, { " · шаров: ", " · balls: " },
            { "Не удалось прочитать Мои ёлки. Файл trees.xml сохранён без изменений. ", "Could not read My trees. The trees.xml file was not changed. " }, { "Библиотека недоступна. Файл trees.xml не изменён.", "The library is unavailable. The trees.xml file was not changed." }, { "Сохранено: «", "Saved: “" }, { "Не удалось сохранить ёлку: ", "Could not save the tree: " }, { "Загружено: «", "Loaded: “" }, { "». Кнопка «Отменить» вернёт предыдущую ёлку.", "”. Undo restores the previous tree." }, { "Не удалось загрузить ёлку: ", "Could not load the tree: " }, { "Удалить сохранённую ёлку «", "Delete saved tree “" }, { "»?\nЁлка на рабочем столе останется.", "”?\nThe tree on the desktop will remain." }, { "Не удалось удалить ёлку: ", "Could not delete the tree: " },
            { "Не удалось перезапустить приложение. Ёлка возвращена к правому краю. ", "Could not restart the app. The tree was moved to the right edge. " }, { "Украшений: ", "Ornaments: " }, { "Сохранённая ёлка не найдена.", "Saved tree not found." }, { "Некорректная библиотека ёлок.", "Invalid tree library." }, { "Слишком много данных снега.", "Too much snow data." }, { "В сборке отсутствует изображение ", "The build is missing an image: " }, { "Пустой образец в ", "Empty sample in " }, 
            { "ВКонтакте", "VK" },
            { "Установщик относится к другому окружению.", "The installer belongs to a different environment." },
            { "Установщик ещё не завершился. Дождитесь его окончания и запустите «Снежно» вручную.", "The installer is still running. Wait for it to finish, then start Rendano manually." },
            { "Для завершения обновления требуется перезагрузка Windows. После неё запустите «Снежно».", "Restart Windows to complete the update, then start Rendano." },
            { "Обновление не завершилось. Предыдущая версия восстановлена; попробуем открыть её снова.", "The update did not finish. The previous version was restored and will be reopened." },
            { "Обновление не завершилось. Если приложение было закрыто, попробуем открыть его снова. Проверьте его работу.", "The update did not finish. If the app was closed, it will be reopened. Check that it works." }, { "Отмена", "Cancel" },
            { "СНЕЖНО TEST — активация", "RENDANO TEST — activation" }, { "TEST — проверочная версия, не для продажи", "TEST BUILD — NOT FOR SALE" }, { "Введите персональный ключ из письма", "Enter your personal key from the email" }, { "Проверьте ключ из письма и введите его целиком.", "Check the key from the email and enter it in full." }, { "Проверяем ключ. Это может занять некоторое время…", "Checking the key. This may take a moment…" }, { "Нет связи с сервером. Проверьте интернет и повторите попытку.", "Cannot reach the server. Check your internet connection and try again." }, { "Слишком много запросов. Повторите попытку позже.", "Too many requests. Try again later." }, { "Ключ не принят. Проверьте ключ и доступные устройства.", "The key was not accepted. Check the key and available devices." }, { "Не удалось завершить активацию. Повторите попытку или обратитесь в поддержку.", "Could not finish activation. Try again or contact support." }, { "Не удалось завершить активацию. Проверьте ключ и повторите попытку.", "Could not finish activation. Check the key and try again." },
            { "Рубин и золото", "Ruby and gold" }, { "Серебряный иней", "Silver frost" }, { "Лесное золото", "Forest gold" }, { "Рубин и серебро", "Ruby and silver" }, { "Тёплая классика", "Warm classic" }, { "В шаблоне отсутствует корректная ёлка.", "The template does not contain a valid tree." }, { "Версия ёлки в шаблоне не поддерживается.", "The tree version in the template is not supported." }, { "Неизвестное основание ёлки в шаблоне.", "Unknown tree base in the template." }, { "Некорректное украшение в шаблоне.", "Invalid ornament in the template." }, { "Некорректные концы гирлянды в шаблоне.", "Invalid light strand ends in the template." }, { "Повторяющийся стартовый снежный покров.", "Duplicate initial snow cover." }, { "Некорректный цвет ", "Invalid colour " }, { " в шаблоне.", " in the template." }, { "Повторяющееся основание цвета в шаблоне.", "Duplicate base colour in the template." }, { "Некорректная вложенность цвета в шаблоне.", "Invalid colour nesting in the template." }, { "Некорректный параметр ", "Invalid parameter " }, { "Настройки снегопада в шаблоне слишком велики или имеют неизвестные разделы.", "The template snow settings are too large or contain unknown sections." }, { "Неизвестный режим снегопада или гирлянды в шаблоне.", "Unknown snow or light mode in the template." }, { "Неизвестный или неполный формат шаблона пространства.", "Unknown or incomplete space template format." }, { "Некорректные настройки или библиотека в шаблоне.", "Invalid settings or library in the template." }, { "Некорректная библиотека ёлок в шаблоне.", "Invalid tree library in the template." }, { "Некорректная сохранённая ёлка в шаблоне.", "Invalid saved tree in the template." }, { "Путь журнала шаблона занят папкой.", "A folder occupies the template journal path." }, { "Повреждён журнал применения шаблона.", "The template application journal is damaged." }, { "Неполный журнал применения шаблона.", "The template application journal is incomplete." }, { "Некорректный журнал применения шаблона.", "The template application journal is invalid." }, { "Файл ", "File " }, { " был изменён; восстановление шаблона остановлено.", " was modified; template recovery stopped." }, { "Отсутствуют проверенные данные для восстановления шаблона.", "Verified template recovery data is missing." }, { "Занят журнал начального снега.", "The initial snow journal is busy." }, { "Некорректные настройки снегопада.", "Invalid snow settings." }, { "Некорректный файл композиции.", "Invalid design file." }, { "У фотографий ветвей должны совпадать размеры холста.", "Branch images must have the same canvas dimensions." }, { "Отсутствует фотография ветвей ", "Missing branch image: " }, { "Слои хвои и карта рельефа должны быть совмещены.", "The needle layers and relief map must be aligned." }, { "Аппаратный Direct3D недоступен.", "Hardware Direct3D is unavailable." }, { "Рубиновый шар", "Ruby bauble" }, { "Сапфировый шар", "Sapphire bauble" }, { "Изумрудный шар", "Emerald bauble" }, { "Золотой шар", "Gold bauble" }, { "Серебряный шар", "Silver bauble" }, { "Аметистовый шар", "Amethyst bauble" }, { "Синяя капля", "Blue drop" }, { "Рубиновая капля", "Ruby drop" }, { "Бирюзовая капля", "Turquoise drop" }, { "Золотая капля", "Gold drop" }, { "Серебряная капля", "Silver drop" }, { "Аметистовая капля", "Amethyst drop" }, { "Золотая звёздочка", "Gold star" }, { "Рубиновая звёздочка", "Ruby star" }, { "Сапфировая звёздочка", "Sapphire star" }, { "Бирюзовая звёздочка", "Turquoise star" }, { "Серебряная звёздочка", "Silver star" }, { "Аметистовая звёздочка", "Amethyst star" }, { "Шишка", "Pine cone" }, { "Мухомор", "Toadstool" }, { "Колокольчик", "Bell" }, { "Тёплая нить", "Warm lights" }, { "Разноцветная нить", "Multicolour lights" }, { "Шарики", "Globe lights" }, { "Ретролампы", "Retro lights" }, { "Атласная лента", "Satin ribbon" }, { "Золотые бусы", "Gold beads" }, { "Рубиновая", "Ruby" }, { "Вифлеемская", "Bethlehem star" }, { "Ажурная", "Lacework" }, { "Советская пика", "Soviet finial" }, { "Хрустальная снежинка", "Crystal snowflake" },
            { "Ракета", "Rocket" }, { "Кукуруза", "Corn" }, { "Будильник", "Alarm clock" }, { "Самовар", "Samovar" }, { "Снегурочка", "Snow Maiden" }, { "Дирижабль", "Airship" }, { "Шар-рефлектор", "Reflector bauble" }, { "Серебряное веретено", "Silver spindle" }, { "Звезда из бусин", "Beaded star" }, { "Скрипка", "Violin" }, { "Пряничный домик", "Gingerbread house" }, { "Рубиновое сердце", "Ruby heart" }, { "Белка с орехом", "Squirrel with a nut" }, { "Снегирь", "Bullfinch" }, { "Заяц-беляк", "Snow hare" }, { "Резная сова", "Carved owl" }, { "Золотая рыбка", "Goldfish" }, { "Лебедь", "Swan" }, { "Вензель · большой", "Scrollwork · large" }, { "Иней · малый", "Frost · small" }, { "Полосы · большой", "Stripes · large" }, { "Ромбы · малый", "Diamonds · small" }, { "Папоротник · малый", "Fern · small" }, { "Вихрь", "Swirl" }, { "Зайчик с морковкой", "Bunny with a carrot" }, { "Ёжик с яблоком", "Hedgehog with an apple" }, { "Мишка в шарфе", "Bear in a scarf" }, { "Рождественский носок", "Christmas stocking" }, { "Носочек со звёздами", "Star stocking" }, { "Бархатный бант", "Velvet bow" }, { "Шёлковый бант", "Silk bow" }, { "Ажурная снежинка", "Lace snowflake" }, { "Ледяная снежинка", "Ice snowflake" }, { "Снеговик в цилиндре", "Snowman with a top hat" }, { "Снеговик в шапке", "Snowman with a hat" },      { "Выбран", "Selected" }, { "Цвет", "Colour" }, { ": цвет", ": colour" }, { "Исходный цвет", "Original colour" }, { "Насыщенность", "Saturation" }, { "Яркость цвета", "Colour brightness" }, { "Обновления", "Updates" }, { "Проверить наличие новой версии приложения.", "Check for a new version of the app." }, { "Проверить обновления", "Check for updates" }, { "О программе", "About" }, { "СНЕЖНО", "RENDANO" }, { "Версия ", "Version " }, { "Спасибо вам за покупку!", "Thank you for your purchase!" }, { "«Снежно» — приложение, созданное всего одним человеком без команды, бюджета и спонсорской поддержки. Только на первую версию автор потратил месяц своего времени, а затем постепенно улучшал и оптимизировал приложение. Всё для того, чтобы дарить тепло, уют и новогоднее настроение.", "Rendano is an app created by just one person without a team, a budget or sponsorship. The first version alone took a month of the author's time; the app was then gradually improved and optimized. All to bring warmth, comfort and a festive mood." }, { "Если вы хотите поддержать автора, поделитесь своей радостью в социальных сетях, расскажите о приложении друзьям или подарите ещё одну копию близким.", "To support the creator, share your joy on social media, tell your friends about the app or give a copy to someone you love." }, { "Спасибо и приятного пользования!", "Thank you and enjoy!" }, { "Сайт", "Website" }, { "Социальные сети", "Social media" }, { "Документы", "Documents" }, { "Условия лицензии", "Licence terms" }, { "Обработка данных", "Privacy policy" }, { "Получение и возврат", "Delivery and refunds" }, { "* Instagram – продукт Meta Platforms Inc., деятельность которой запрещена в Российской Федерации как экстремистская.", "* Instagram is a product of Meta Platforms Inc., whose activities are prohibited in Russia as extremist." }, { "Не удалось открыть ссылку. Проверьте настройки браузера.", "Could not open the link. Check your browser settings." },
            { "Основание", "Tree base" }, { "Ленты и банты", "Ribbons and bows" }, { "Без основания", "No base" }, { "Убрать основание ёлки", "Remove the tree base" }, { "Коробки", "Boxes" }, { "Цвет основания", "Base colour" }, { "Указать на ёлке", "Pick on tree" }, { "Выбрать объект на ёлке", "Select an object on the tree" }, { "Автоматически", "Automatic" }, { "Видеокарта (GPU)", "Graphics card (GPU)" }, { "Процессор (CPU)", "Processor (CPU)" }, { "На низком качестве деформация ёлки отключена.", "Tree deformation is disabled at low quality." }, { "Работает ускорение DirectX. Деформацию слоёв выполняет видеокарта.", "DirectX acceleration is active. The graphics card deforms the layers." }, { "Деформация ёлки рассчитывается процессором.", "The processor calculates tree deformation." }, { "Снег на ветвях", "Snow on branches" }, { "Снег нарастает примерно за минуту. Проведите мышью по ветке, чтобы его стряхнуть.", "Snow builds up in about a minute. Move the pointer over a branch to shake it off." }, { "Осыпание снега с ёлки", "Shake snow off the tree" }, { "Разрешить курсору стряхивать снег с хвои, игрушек и основания. Команда «Очистить снег с ёлки» работает отдельно.", "Allow the pointer to shake snow off needles, decorations and the base. Clear snow from the tree works separately." }, {     "Приложение СНЕЖНО", "RENDANO" }, { "Оформление", "Decorations" }, { "Настройки", "Settings" }, { "Мои ёлки", "My trees" },
            { "Очистить", "Clear" }, { "Снять все украшения и сбросить оформление", "Remove all decorations and reset the design" }, { "Снять украшения, подложку и снег. Сброс можно отменить.", "Remove decorations, base and snow. You can undo this." }, { "Отменить", "Undo" }, { "Отменить последнее действие", "Undo the last action" }, { "Готово", "Done" }, { "Завершить украшение", "Finish decorating" },
            { "Игрушки", "Ornaments" }, { "Гирлянды", "Lights" }, { "Верхушки", "Toppers" }, { "Хвоя", "Needles" },
            { "Классические", "Classic" }, { "Советские", "Soviet" }, { "Европейские", "European" }, { "Коллекция подвесных украшений", "Ornament collection" }, { "Для какого объекта изменить стиль", "Object to style" }, { "Общее затемнение", "Overall darkness" }, { "От дневной ёлки до ночной. Лампочки сохраняют собственный свет.", "From daylight to night. The bulbs keep their own light." }, { "Общее затемнение ёлки", "Overall tree darkness" },
            { "Графика", "Graphics" }, { "Размер ёлки", "Tree size" }, { "Уменьшить ёлку", "Make the tree smaller" }, { "Увеличить ёлку", "Make the tree larger" }, { "Количество снега на ветвях", "Amount of snow on branches" }, { "По центру", "Centre" }, { "Вернуть оформление под ёлку", "Centre the tree base" },
            { "Мишура", "Tinsel" }, { "Подарки", "Presents" }, { "Вязаная юбка", "Knitted skirt" }, { "Сугроб", "Snowdrift" }, { "Подложку можно передвинуть мышью", "Drag the base with the mouse" }, { "Основание ёлки", "Tree base" }, { "Уменьшить подложку", "Make the base smaller" }, { "Увеличить подложку", "Make the base larger" }, { "Размер", "Size" }, { "Выбрать на ёлке", "Select on tree" }, { "Чтобы снять украшение с ёлки, щёлкните по нему правой кнопкой мыши.", "Right-click an ornament on the tree to remove it." },
            { "Лицензия", "Licence" }, { "Активация и состояние лицензии", "Activation and licence status" },
            { "Закрыть настройки", "Close settings" },
            { "Ёлка", "Tree" }, { "Снег", "Snow" }, { "Гирлянды окон", "Window lights" }, { "Стекло", "Glass" }, { "Направление света", "Light direction" }, { "Слева", "Left" }, { "Сверху", "Above" }, { "Спереди", "Front" }, { "Справа", "Right" }, { "Глубина теней", "Shadow depth" }, { "Насколько темна теневая сторона", "How dark the shaded side is" }, { "ЛКМ — следующий изгиб. ПКМ или Esc — закончить. Ctrl+Z — убрать последний пролёт.", "Left click: next bend. Right click or Esc: finish. Ctrl+Z: remove the last segment." }, { "Для новой гирлянды укажите точки на ветвях. ПКМ завершает линию. Чтобы изменить готовую, выберите её в списке или укажите на ёлке.", "Click points on the branches for a new strand. Right-click to finish. To edit a strand, select it in the list or on the tree." }, { "Поставьте начало и щёлкайте по ветвям, чтобы проложить гирлянду. ПКМ завершает линию. Щелчок по готовой гирлянде меняет глубину.", "Set the start and click the branches to lay out lights. Right-click to finish. Click a finished strand to change its depth." }, { "Перетащите верхушку из этого окна на ёлку. Щелчок по установленной верхушке включает или выключает её свет.", "Drag a topper from this window onto the tree. Click the placed topper to toggle its light." }, { "Перетащите игрушку на ёлку. Щелчок выбирает игрушку и меняет глубину. Ctrl+щелчок переносит текущий стиль.", "Drag an ornament onto the tree. Click to select it and change its depth. Ctrl+click copies the current style." }, { "Перетащите игрушку на ёлку. Щёлкайте по ней, чтобы менять глубину.", "Drag an ornament onto the tree. Click it to change its depth." }, { "Alt+щелчок достаёт самое дальнее украшение под курсором.", "Alt+click selects the furthest ornament under the pointer." }, { "Новое украшение", "New ornament" }, { "Хвоя ёлки", "Tree needles" }, { "Настройки применяются к выбранному объекту. Для нового украшения нажмите на карточку.", "Settings apply to the selected object. Click a card for a new ornament." }, { "Щёлкните по украшению, гирлянде, подложке или самой хвое. Esc отменяет выбор.", "Click an ornament, lights, base or needles. Press Esc to cancel." }, { " · перетащить на ёлку", " · drag onto the tree" }, { "Белая", "White" }, { "Зелёная", "Green" }, { "Бирюзовая", "Turquoise" }, { "Голубая", "Light blue" }, { "Желтоватая", "Yellowish" }, { "Цвет хвои", "Needle colour" }, { "Хвоя: ", "Needles: " }, { "Настройка цвета", "Colour settings" }, { "Выбрано", "Selected" }, { "Применить цвет хвои", "Apply needle colour" },
            { "СНЕЖНО - новогоднее приложение", "RENDANO - festive desktop app" }, { "Закрыть", "Close" }, { "Свернуть", "Minimise" }, { "Закрыть окно", "Close window" }, { "Свернуть окно", "Minimise window" }, { "Обновить", "Update" }, { "Обновить текущую сохранённую ёлку", "Update the current saved tree" }, { "Поставить на рабочий стол", "Place on desktop" }, { "Загрузить выбранную ёлку", "Load selected tree" }, { "Удалить", "Delete" }, { "Удалить сохранённую ёлку", "Delete saved tree" }, { "Сохраняйте украшения, свет, размер и снег. Двойной щелчок переключает ёлку.", "Save decorations, lighting, size and snow. Double-click to switch trees." }, { "Моя ёлка", "My tree" }, { "Сохранить как новую", "Save as new" }, { "Сохранить текущую ёлку в коллекцию", "Save the current tree to the collection" }, { "Сохранённых ёлок пока нет. Украсьте ёлку и сохраните её здесь.", "No saved trees yet. Decorate a tree and save it here." }, { "Выберите ёлку из коллекции или сохраните новый вариант.", "Select a tree from the collection or save a new one." }, { "Качество графики", "Graphics quality" }, { "Низкое, среднее или высокое качество", "Low, medium or high quality" }, { "Качество графики: 0 — низкое, 1 — среднее, 2 — высокое", "Graphics quality: 0 low, 1 medium, 2 high" }, { "Низкое", "Low" }, { "Среднее", "Medium" }, { "Высокое", "High" },
            { "Для слабых компьютеров: ветви и украшения не качаются, отражения и цветной свет от ламп отключены; снежный слой работает до 25 кадров/с.", "For slower computers: branches and ornaments do not sway; reflections and coloured light are off; snow runs at up to 25 fps." }, { "Умеренное потребление: меньше частиц и реже обновляются эффекты освещения.", "Moderate resource use: fewer particles and less frequent lighting updates." }, { "Полное качество освещения и анимации.", "Full lighting and animation quality." }, { "Производительность", "Performance" }, { "Общий режим для ёлки, гирлянд и снега.", "Overall mode for the tree, lights and snow." }, { "Качество графики можно выбрать в общих настройках. При низком качестве снежный слой уже ограничен 25 кадрами/с.", "Graphics quality can be selected in general settings. At low quality, snow is limited to 25 fps." }, { "Снег и снеговики обновляются реже. При перетаскивании снежка — до 30 кадров/с. Ёлка сохраняет свою частоту.", "Snow and snowmen update less often. Dragged snowballs use up to 30 fps. The tree keeps its frame rate." },      { "Случайное оформление", "Random decorations" }, { "Случайное оформление ёлки", "Randomise tree decorations" }, { "Новый согласованный набор украшений. Результат можно отменить.", "Generate a coordinated set of decorations. You can undo the result." },
            { "Снег на рабочем столе", "Desktop snow" }, { "Падающий снег", "Falling snow" }, { "Снежный покров на окнах и панели", "Snow on windows and taskbar" }, { "Накапливать на окнах", "Accumulate on windows" }, { "Накапливать над панелью задач", "Accumulate above the taskbar" },
            { "Режим лепки", "Build mode" }, { "Случайные шапки и шарфы", "Random hats and scarves" }, { "Пауза при полноэкранном приложении", "Pause when an app is full screen" }, { "Снежный слой: до 25 кадров/с", "Snow layer: up to 25 fps" }, { "Мягкие хлопья", "Soft flakes" }, { "Мелкий снег", "Fine snow" }, { "Метель", "Blizzard" }, { "Вправо →", "Right →" }, { "Вправо и вниз ↘", "Down and right ↘" }, { "Вниз ↓", "Down ↓" }, { "Влево и вниз ↙", "Down and left ↙" }, { "Влево ←", "Left ←" }, { "Влево и вверх ↖", "Up and left ↖" }, { "Вверх ↑", "Up ↑" }, { "Вправо и вверх ↗", "Up and right ↗" }, { "Цилиндр", "Top hat" }, { "Вязаная шапка", "Knitted hat" }, { "Новогодний колпак", "Santa hat" }, { "Ушанка", "Fur hat" }, { "Однотонный шарф", "Plain scarf" }, { "Полосатый шарф", "Striped scarf" }, { "Выше 50% увеличивается количество крупных хлопьев. Для меньшего расхода ресурсов уменьшите интенсивность или выберите низкое качество.", "Above 50% there are more large flakes. Reduce intensity or choose low quality to save resources." }, { "Хлопья, снежные шапки на окнах и собственные снеговики.", "Snowflakes, snow on windows and your own snowmen." }, { "Снегопад", "Snowfall" }, { "Интенсивность", "Intensity" }, { "Направление ветра", "Wind direction" },
            { "Сила ветра", "Wind strength" }, { "Толщина покрова", "Snow depth" }, { "Снежки и снеговики", "Snowballs and snowmen" }, { "Новый снежок", "New snowball" }, { "Цвет шапки и шарфа ", "Hat and scarf colour " }, { "Убрать снежки и снеговиков", "Remove snowballs and snowmen" },
            { "Гирлянды на окнах", "Window lights" }, { "Разноцветные", "Multicolour" }, { "Тёплый белый", "Warm white" }, { "Красный", "Red" }, { "Зелёный", "Green" }, { "Синий", "Blue" }, { "Жёлтый", "Yellow" }, { "Фиолетовый", "Purple" }, { "Вид гирлянды", "Light style" }, { "Режим", "Mode" }, { "Яркость", "Brightness" }, { "Расстояние ламп", "Bulb spacing" }, { "Перезагрузить", "Restart" }, { "Выход", "Exit" }, { "Очистить весь снег", "Clear all snow" }, { "Очистить снег с ёлки", "Clear snow from the tree" }, { "Не удалось обновить освещение. ", "Could not update lighting. " }, { "Не удалось сохранить композицию в папку виджета. ", "Could not save the design in the app folder. " }, { "Снег на окнах и панели", "Snow on windows and taskbar" }, { "Обновление СНЕЖНО", "RENDANO update" }, { "Скачиваем и проверяем обновление…", "Downloading and checking the update…" }, { "После установки приложение перезапустится. Закрытие этого окна не отменяет загрузку.", "The app will restart after installation. Closing this window does not cancel the download." }, { "В этой сборке проверка обновлений пока не настроена.", "Update checks are not configured in this build." }, { "Проверка обновлений доступна в установленной версии приложения.", "Update checks are available in the installed app." }, { "Проверка или установка обновления уже выполняется.", "An update check or installation is already in progress." }, { "Обновить до версии ", "Update to version " }, { "Для обновления нужна действующая активация.", "An active licence is required to update." }, { "Не удалось проверить обновления. Попробуйте позже.", "Could not check for updates. Try again later." }, { "Доступно обновление. Откройте меню значка приложения и выберите «Обновить».", "An update is available. Open the app icon menu and select Update." }, { "У вас установлена актуальная версия.", "You have the latest version." }, { "Доступна версия ", "Version available: " }, { ". Скачать и установить обновление? Приложение будет закрыто и запущено снова.", ". Download and install the update? The app will close and restart." }, { "Скачиваем и проверяем обновление.", "Downloading and checking the update." }, { "Не удалось безопасно скачать обновление. Попробуйте позже.", "Could not safely download the update. Try again later." }, { "Установка или активация изменилась.", "The installation or activation changed." }, { "Не удалось сохранить композицию.", "Could not save the design." }, { "Обновление отменено: не удалось сохранить настройки или запустить установщик. Приложение остаётся открытым.", "Update cancelled: settings could not be saved or the installer could not start. The app remains open." }, { "Постоянный свет", "Steady" }, { "Плавное дыхание", "Breathing" }, { "Мерцание", "Twinkle" }, { "Бегущие огни", "Chasing lights" }, { "Световая волна", "Light wave" }, { "Мигание", "Flashing" }, { "Смена цветов", "Changing colours" }, { "Комбинированный", "Combined" }, { "Активировать", "Activate" }, { "Проверить", "Check" }, { "Отключить этот ПК", "Deactivate this PC" }, { "Восстановить активацию", "Recover activation" }, { "Лицензия «Снежно»", "Rendano licence" },
            { "СНЕЖНО TEST — ТОЛЬКО ДЛЯ ПРОВЕРКИ", "RENDANO TEST — FOR TESTING ONLY" },
            { "TEST — ПРОВЕРОЧНАЯ ВЕРСИЯ, НЕ ДЛЯ ПРОДАЖИ", "TEST BUILD — NOT FOR SALE" },
            { "Бессрочная лицензия · до 3 устройств", "Perpetual licence · up to 3 devices" },
            { "Лицензионный ключ", "Licence key" },
            { "Отключить лицензию на этом компьютере? Оформление сохранится. После отключения вы увидите, когда можно будет подключить другое устройство.", "Deactivate the licence on this computer? Your design will be kept. You will see when another device can be activated." },
            { "Устройство отключено. Место освобождается после ", "Device deactivated. A slot becomes available after " },
            { "Не удалось восстановить активацию. Закройте другой экземпляр приложения или обратитесь в поддержку.", "Could not restore activation. Close any other app instance or contact support." }, { "Проверяем лицензию…", "Checking licence…" }, { "Не удалось завершить действие. Проверьте ключ и повторите попытку. Если ошибка повторится, обратитесь в поддержку.", "Could not complete the action. Check your key and try again. Contact support if the problem continues." }, { "проверки на сервере", "server verification" }, { "Лицензия активирована на этом компьютере.", "The licence is active on this computer." }, { "Введите ключ из письма. Для первой активации нужен интернет.", "Enter the key from your email. Internet access is required for initial activation." }, { "Ключ сохранён. Для завершения активации нужна успешная проверка через интернет.", "The key is saved. An online check is required to complete activation." }, { "Подключитесь к интернету и нажмите «Проверить», чтобы подтвердить лицензию.", "Connect to the internet and select Check to verify your licence." }, { "Проверьте дату и время компьютера, затем повторите проверку лицензии.", "Check your computer date and time, then retry the licence check." }, { "Активация принадлежит другому устройству. Активируйте этот ПК или обратитесь в поддержку.", "This activation belongs to another device. Activate this PC or contact support." }, { "Сохранённая активация не прошла проверку. Повторите проверку или обратитесь в поддержку.", "The saved activation could not be verified. Try again or contact support." }, { " Не удалось связаться с сервером.", " Could not contact the server." }, { " Сервер отклонил запрос. Проверьте ключ и количество подключённых устройств.", " The server rejected the request. Check your key and number of activated devices." }, { " Слишком много запросов. Повторите позже.", " Too many requests. Try again later." }, { " Не удалось проверить ответ сервера. Попробуйте позже.", " Could not verify the server response. Try again later." }, { "Активация не требуется.", "No activation is required." }, { "Не удалось прочитать сохранённую активацию. Введите ключ повторно после восстановления. Оформление приложения сохранится.", "Could not read the saved activation. Enter the key again after recovery. Your design will be kept." }, { "Не удалось загрузить настройки активации. Используйте официальный установочный файл или обратитесь в поддержку.", "Could not load activation settings. Use the official installer or contact support." }, { "Не удалось прочитать композицию. ", "Could not read the design. " }, { "Применить стиль", "Apply style" }, { "Цвет. Белый и чёрный задаются яркостью и насыщенностью.", "Colour. Use brightness and saturation for white and black." }, { "Цвет украшения", "Ornament colour" }, { "Уменьшить выбранный объект", "Make the selected object smaller" }, { "Увеличить выбранный объект", "Make the selected object larger" },
            { "Заполняющий свет", "Fill light" }, { "Контраст", "Contrast" }, { "Свечение", "Glow" }, { "Режим свечения", "Light mode" }, { "Режим свечения гирлянды", "String light mode" }, { "Копировать", "Copy" }, { "Копировать стиль", "Copy style" }, { "Применить", "Apply" }, { "Применить скопированный стиль", "Apply copied style" }, { "Язык изменится после перезапуска приложения.", "The language will change after you restart the app." }, { "Не удалось сохранить настройку языка.", "Could not save the language setting." }, { "Потяните снег на краю окна, чтобы скатать шар. Катайте его по снегу и складывайте шары друг на друга. Два устойчивых шара уже становятся снеговиком.\n\nShift временно освобождает мышь для рабочего стола.", "Drag snow at the edge of a window to make a ball. Roll it over snow and stack balls. Two stable balls make a snowman.\n\nHold Shift to use the desktop temporarily." },
            { "Ветер раскачивает ветви ёлки", "Wind sways tree branches" }, { "Включает реакцию ветвей на ветер. На движение снега не влияет.", "Enable branch response to wind. Snow movement is unaffected." }, { "Штиль", "Calm" }, { "Лёгкий", "Light" }, { "Свежий", "Fresh" }, { "Сильный", "Strong" }, { "Свой", "Custom" }, { "Свой ветер", "Custom wind" }, { "Ветер", "Wind" }, { "Настроить ветер", "Adjust wind" }, { "Направление и точная сила", "Direction and exact strength" }, { "Вправо", "Right" }, { "Вправо и вниз", "Down and right" }, { "Вниз", "Down" }, { "Влево и вниз", "Down and left" }, { "Влево", "Left" }, { "Влево и вверх", "Up and left" }, { "Вверх", "Up" }, { "Вправо и вверх", "Up and right" }, { "Перетащите стрелку. Клавиши влево и вправо меняют направление.", "Drag the arrow. Left and right keys change direction." }, { "Перетащите стрелку, чтобы выбрать направление.", "Drag the arrow to choose the direction." }, { "Вид снега", "Snow style" }, { "Накопление снега", "Snow accumulation" }, { "Окна, панель и толщина покрова", "Windows, taskbar and snow depth" }, { "Лепка и внешний вид", "Building and appearance" }, { "Поведение", "Behavior" }, { "Пауза в полноэкранном режиме", "Pause for fullscreen apps" }, { "Снежок", "Snowball" }, { "Снеговик", "Snowman" }, { "Цвет и свет", "Color and light" }, { "Точная настройка материала", "Fine material adjustments" }, { "Яркость и режим огней", "Brightness and light mode" }, { "Цвет и материал основания", "Base color and material" }, { "Оттенки, ленты и яркость", "Colors, ribbons and brightness" }, { "Оформление гирлянд", "Garland appearance" }, { "Цвет и расстояние ламп", "Color and bulb spacing" }, { "Внешний вид", "Appearance" }, { "Язык и тема приложения", "App language and theme" }, { "Запуск и поведение", "Startup and behavior" }, { "Автозапуск Windows", "Windows startup" }, { "Проверка и установка", "Check and install" }, { "Активация и устройства", "Activation and devices" }, { "Дополнительно", "Advanced" }, { "Отрисовка и частота снега", "Rendering and snow frame rate" }, { "Частота снега", "Snow frame rate" }, { "Режим 25 кадров/с", "25 fps mode" }, { "Освещение ёлки", "Tree lighting" }, { "Свет, тени и вечерний режим", "Light, shadows and night mode" }, { "Количество и осыпание", "Amount and shedding" }, { "Ёлочный рынок", "Tree market" }, { "Личный кабинет", "Account" }, { "Профиль", "Profile" }, { "Открыть личный кабинет", "Open your account" }, { "Профиль, ваши достижения и публикации на ёлочном рынке.", "Your profile, achievements and tree market publications." }, { "Понравившиеся ёлки", "Favourite trees" }, { "Добавленные с рынка", "From the market" }, { "Автор: ", "By " }, { "Не указан", "Not specified" }, { "Открытка", "Postcard" }, { "Создать открытку с выбранной ёлкой", "Create a postcard of the selected tree" }, { "Убрать из понравившихся", "Remove from favourites" }, { "Ёлка с рынка", "Market tree" }, { "Сохранить в Мои ёлки", "Save to My trees" }, { "Масштаб", "Zoom" }, { "Загружаем ёлку...", "Loading tree..." }, { "Не удалось открыть ёлку. Проверьте сервер и попробуйте ещё раз.", "Could not open the tree. Check your connection and retry." }, { "Не удалось обновить понравившиеся ёлки. Проверьте сервер рынка и вход в профиль.", "Could not refresh your favourite trees. Check your connection and account." }, { "Загрузка каталога...", "Loading catalog..." }, { "Сервер рынка недоступен, сеанс истёк или фильтры изменились. Повторите поиск.", "The market is unavailable, your session expired or filters changed. Retry the search." }, { "Выберите свою сохранённую ёлку.", "Choose one of your own saved trees." }, { "Отправляем выбранную ёлку на рынок...", "Submitting your saved tree..." }, { "Ёлка отправлена на проверку модератору. После одобрения она появится в каталоге.", "Your tree was submitted for review. It will appear in the catalog after approval." }, { "Не удалось отправить ёлку. Проверьте профиль, сервер, название и цвета оформления.", "Could not submit the tree. Check your account, connection, title and colours." }, { "Ёлка с рынка применена. Автор сохранён.", "The market tree is applied. Authorship is preserved." }, { "Не удалось загрузить ёлку с рынка.", "Could not download the market tree." }, { "Сохраняем ёлку с рынка...", "Saving the market tree..." }, { "Сохранено в «Мои ёлки»: «", "Saved to My trees: “" }, { "». Автор указан, текущая ёлка не изменена.", "”. Authorship is preserved; your desktop tree is unchanged." }, { "Не удалось сохранить сетевую ёлку. Проверьте сервер и библиотеку.", "Could not save the market tree. Check your connection and library." }, { "Не удалось изменить оценку. Собственную ёлку оценить нельзя.", "Could not change the heart. You cannot heart your own tree." }, { "Готовим открытку из сохранённой ёлки...", "Preparing your saved tree postcard..." }, { "Не удалось создать открытку из сохранённой ёлки. Файлы и текущая ёлка не изменены.", "Could not create the saved tree postcard. Your files and desktop tree are unchanged." }, { "Понравившихся ёлок пока нет. Войдите в профиль и поставьте сердечко на рынке.", "No favourites yet. Sign in and heart a tree in the market." }, { "Выберите понравившуюся ёлку и поставьте её на рабочий стол.", "Choose a favourite tree to put on your desktop." }, { "Снеговики следят за курсором", "Snowmen follow the cursor" }, { "Сохранённых ёлок пока нет или они скрыты фильтром.", "No saved trees yet, or they are hidden by filters." }
        };

        /// <summary>
        /// Returns the preference last loaded by Initialize or last written by Save, always "en",
        /// "ru" or "system". It can disagree with IsEnglish after Save, because Save does not
        /// recompute the flag.
        /// </summary>
        internal static string Preference { get { return preference; } }
        /// <summary>
        /// The language decision made by the most recent Initialize call; this is the flag T checks
        /// before it consults the table.
        /// </summary>
        internal static bool IsEnglish { get { return english; } }

        /// <summary>
        /// A pure decision with no file access: an explicit "en" always wins, an explicit "ru"
        /// always loses, and anything else follows the system language. For example, ("system",
        /// "ru") gives false, ("system", "de") gives true, ("system", null) gives true, ("ru",
        /// "en") gives false and ("en", "ru") gives true.
        /// </summary>
        internal static bool IsEnglishFor(string selected, string systemLanguage) {
            // The selected value is compared case-sensitively. So "EN" is neither "en" nor "ru"
            // and falls through to the system test. The system language is compared ignoring case,
            // so "RU" counts as Russian. Under the system setting only Russian keeps the Russian
            // interface. Every other language gets English, including an unknown code or a null
            // value, since string.Equals with a null argument returns false.
            return selected == "en" || (selected != "ru" && !string.Equals(systemLanguage, "ru", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only the exact lowercase codes survive. Null, an empty string, "EN", " en" or "system"
        /// all become the system preference. LoadPreference trims the file contents first, so a
        /// file holding "en" followed by a newline still yields "en".
        /// </summary>
        internal static string Normalize(string value) {
            // Exactly two inputs pass through untouched. Every other input, null included, takes
            // the fallback branch without throwing.
            return value == "en" || value == "ru" ? value : SystemPreference;
        }

        /// <summary>
        /// Recomputed on every read: the "language.txt" file inside a "Rendano" folder under the
        /// current user's local application data folder.
        /// </summary>
        internal static string PreferencePath {
            get {
                // Folder name under local application data. SavePreference also places its
                // temporary files in this folder, next to the language file.
                const string productDirectory = "Rendano";
                // Path.Combine only joins the parts; reading this property creates nothing on
                // disk. SavePreference creates the folder before writing. For LoadPreference, a
                // missing folder behaves exactly like a missing file, because File.Exists returns
                // false.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    productDirectory, "language.txt");
            }
        }

        /// <summary>
        /// Reads the preference from the per-user file and takes the system language from the
        /// current UI culture, then fixes the language for the rest of the run. Call it before
        /// building any text, since T returns Russian until it has run.
        /// </summary>
        internal static void Initialize() {
            // TwoLetterISOLanguageName gives codes such as "ru" or "en". Under the invariant
            // culture it gives "iv", which is not "ru", so a "system" preference there selects
            // English.
            Initialize(PreferencePath, System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        }

        /// <summary>
        /// Takes the file location and the system language as arguments instead of reading them
        /// from the environment. It sets both static fields: the preference first, then the flag
        /// derived from it. Calling it again re-reads the file and overwrites both fields.
        /// </summary>
        internal static void Initialize(string path, string systemLanguage) {
            // LoadPreference never returns an unrecognised value and does not throw for a missing,
            // locked or unreadable file. So the line below only ever sees "en", "ru" or "system".
            preference = LoadPreference(path);
            // Computed once from the loaded preference. For example, a file holding "system" gives
            // false on a Russian UI and true on an English one. A file holding "ru" gives false on
            // any UI.
            english = IsEnglishFor(preference, systemLanguage);
        }

        /// <summary>
        /// Returns "system" when the file is absent, cannot be read or holds anything other than a
        /// recognised code. A damaged or locked file therefore never stops startup with an I/O or
        /// access error. Other exception types are not caught here and reach the caller.
        /// </summary>
        internal static string LoadPreference(string path) {
            // Stays null when the file does not exist or reading fails; Normalize then turns null
            // into the system preference.
            string value = null;
            // File.Exists returns false, rather than throwing, for a missing or inaccessible path.
            // The UTF-8 argument only matters when the file has no byte order mark. Trim strips
            // surrounding whitespace and line breaks that an editor might add, so "ru\r\n" reads
            // as "ru". An empty file becomes "", which Normalize treats like a missing one.
            try { if (File.Exists(path)) value = File.ReadAllText(path, Encoding.UTF8).Trim(); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            // Normalizing here makes a file holding "system", unrelated text or nothing at all
            // give the same result as no file.
            return Normalize(value);
        }

        /// <summary>
        /// Persists a new choice for the current user and records it in Preference. The flag used
        /// by T is left untouched, so text fetched later in this run keeps the language chosen at
        /// startup.
        /// </summary>
        internal static void Save(string value) {
            // An unrecognised value is stored as "system" rather than rejected. Preference then
            // reports that same stored value.
            value = Normalize(value);
            // Any exception from creating the folder, writing or swapping the file propagates from
            // here. Because it happens before the next line, a failed save leaves Preference at
            // its previous value.
            SavePreference(PreferencePath, value);
            // Updated only after the file is in place, so Preference never reports a choice that
            // failed to be written.
            preference = value;
        }

        /// <summary>
        /// Writes the value to a temporary file in the same folder, then moves or swaps it onto the
        /// target. The target is only changed after the new text has been completely written to the
        /// temporary file. A failure during writing therefore leaves any existing preference file
        /// as it was.
        /// </summary>
        internal static void SavePreference(string path, string value) {
            // Normalized again because this method can also be called directly with any value.
            // This keeps the file limited to "en", "ru" or "system" whichever entry point was
            // used.
            value = Normalize(value);
            // The folder containing the target file; with the default path, this is the product
            // folder under local application data.
            string dir = Path.GetDirectoryName(path);
            // Creates the folder and any missing parents, and does nothing if it already exists,
            // so the first save on a fresh user profile does not fail for lack of a folder.
            Directory.CreateDirectory(dir);
            // A new GUID in "N" format (32 hex digits, no hyphens) gives each save its own
            // temporary name, so two saves in progress never write into the same temporary file.
            // Keeping the file in the target's folder puts the later replace or move on the same
            // volume as the target.
            string temporary = Path.Combine(dir, "language-" + Guid.NewGuid().ToString("N") + ".tmp");
            // The try covers both writing and swapping, so the temporary file is cleaned up on
            // every failure path. The exception itself still reaches the caller.
            try {
                // No byte order mark is written. The content is one of three short ASCII words,
                // which LoadPreference reads back identically with or without one.
                File.WriteAllText(temporary, value, new UTF8Encoding(false));
                // File.Replace requires an existing destination, and File.Move fails if the
                // destination exists, hence the check that picks one of them. The null backup
                // argument means no copy of the old file is kept. On success, either call leaves
                // no temporary file behind.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            } finally {
                // After a successful replace or move the temporary file no longer exists, so
                // nothing is deleted. It still exists only when writing or swapping threw, and
                // removing it then keeps failed saves from leaving stray .tmp files beside the
                // preference.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Translation entry point for interface text written in Russian. When English is not
        /// active, the argument comes back unchanged. When English is active, an exact table match
        /// returns the English text. Anything not in the table also comes back unchanged, such as
        /// user-entered names or a sentence built by joining pieces. For example, with English
        /// active, "Снег" gives "Snow", while "Снег!" gives "Снег!".
        /// </summary>
        internal static string T(string russian) {
            // Receives the English text when TryGetValue finds the key; otherwise it is left at
            // its default and not used.
            string value;
            // The flag is checked first, so in Russian mode the dictionary is never consulted and
            // a null argument simply comes back as null. In English mode a null argument reaches
            // TryGetValue, which throws ArgumentNullException.
            return english && translations.TryGetValue(russian, out value) ? value : russian;
        }
    }
}
