/*
 * Holds one agent's closing figures and derives totals, cash and monthly-target progress from
 * them. AgentClosingGuidance.Create reads these values and returns a title, message and level,
 * checking a fixed order of cases: no target, target met, no activity, behind pace, on pace. The
 * message comes from three ten-entry text arrays, chosen by the closing number.
 */
namespace DalviVex.Api.Contracts;

/// <summary>
/// The positional values are the closing's own figures. The init-only properties (target, cash
/// collected, payment counts, guidance) are set separately and default to zero or empty.
/// </summary>
public sealed record AgentClosingDetails(
    long ClosingNo,
    long UserNo,
    string UserName,
    DateTime Date,
    long FirstRecord,
    long LastRecord,
    long FirstReceipt,
    long LastReceipt,
    decimal CashSales,
    decimal CreditSales,
    decimal CashReturns,
    decimal CreditReturns,
    decimal Reservations,
    decimal NetReceipts)
{
    public decimal TotalSales => CashSales + CreditSales;
    public decimal TotalReturns => CashReturns + CreditReturns;
    public decimal NetSales => TotalSales - TotalReturns;
    /// <summary>
    /// Starts from CashCollected, not CashSales, so it stays 0-based until that property is set.
    /// For example 1000 collected, 100 cash returns, 50 reservations and 200 receipts give 1150.
    /// </summary>
    public decimal CashTotal => CashCollected - CashReturns + Reservations + NetReceipts;
    public IReadOnlyList<AgentClosingOperation> Operations { get; init; } = Array.Empty<AgentClosingOperation>();
    public decimal MonthlyTarget { get; init; }
    public decimal CashCollected { get; init; }
    public decimal NetworkSales { get; init; }
    public int CashPaymentCount { get; init; }
    public int NetworkPaymentCount { get; init; }
    public decimal MonthlyAchieved { get; init; }
    public int TargetYear { get; init; }
    public int TargetMonth { get; init; }
    public string GuidanceTitle { get; init; } = string.Empty;
    public string GuidanceMessage { get; init; } = string.Empty;
    /// <summary>
    /// Create returns exactly one of these four levels.
    /// </summary>
    public string GuidanceLevel { get; init; } = "neutral"; // good | warn | danger | neutral
    /// <summary>
    /// Clamped at zero, so exceeding the target shows 0 rather than a negative amount.
    /// </summary>
    public decimal TargetRemaining => Math.Max(0m, MonthlyTarget - MonthlyAchieved);
    /// <summary>
    /// A target of zero or less yields 0 instead of dividing by zero. For example 3250 achieved of
    /// 10000 gives 32.5, rounded to one decimal.
    /// </summary>
    public decimal TargetPercent => MonthlyTarget <= 0 ? 0m : Math.Round(MonthlyAchieved / MonthlyTarget * 100m, 1);
}

/// <summary>Encouragement / preparation / warning text grounded in the closing figures.</summary>
public static class AgentClosingGuidance
{
    /// <summary>
    /// Each of the three arrays has exactly ten entries, matching the ClosingNo % 10 index used in
    /// Create.
    /// </summary>
    private static readonly string[] Encouragement =
    {
        "أحسنت، حافظ على هذا الإيقاع وواصل متابعة العملاء النشطين.",
        "نتيجة قوية؛ استمر مع المحافظة على جودة التحصيل وخدمة العملاء.",
        "أداؤك اليوم مميز، استثمر الزخم في بناء طلبات الأيام القادمة.",
        "تقدم ممتاز نحو الهدف؛ لا تنس متابعة العملاء أصحاب الطلبات المتكررة.",
        "عمل رائع، اجعل نجاح اليوم نقطة انطلاق لنتيجة أقوى غدًا.",
        "أنت على المسار الصحيح؛ وازن بين البيع والتحصيل والحجوزات.",
        "إنجاز يستحق التقدير، حافظ على انتظام الزيارات وجودة المتابعة.",
        "أرقام جيدة اليوم؛ ثبّت العملاء الحاليين وافتح فرصًا جديدة.",
        "استمرارك بهذا المستوى سيحقق الهدف مبكرًا بإذن الله.",
        "ممتاز، راجع أفضل عمليات اليوم وكرر أسباب نجاحها غدًا."
    };

    private static readonly string[] Preparation =
    {
        "ابدأ يومك القادم بقائمة العملاء المستحق تحصيلهم والعملاء المتوقفين.",
        "حضّر ثلاث فرص بيع واضحة قبل أول زيارة وحدد نتيجة مطلوبة لكل عميل.",
        "راجع الأصناف المطلوبة والمتوفرة قبل الجولة لتقليل فرص البيع الضائعة.",
        "رتب زيارات الغد حسب أولوية الدين وآخر شراء واحتمال إتمام الطلب.",
        "حوّل الاستفسارات المفتوحة إلى حجوزات مؤكدة وحدد موعد متابعة لكل فرصة.",
        "جهز عروضًا مناسبة للعملاء الذين انخفض متوسط مشترياتهم هذا الشهر.",
        "راجع العملاء الذين لم تتم زيارتهم وحدد مسار الجولة قبل بداية الدوام.",
        "ركز غدًا على طلب إضافي من كل عميل نشط بدل الاكتفاء بالطلب المعتاد.",
        "سجل نتيجة كل متابعة حتى يقيس النظام التحسن ويقترح الخطوة التالية.",
        "ابدأ بالأرصدة القابلة للتحصيل ثم انتقل لفرص البيع الأعلى احتمالًا."
    };

    private static readonly string[] Warnings =
    {
        "الأداء أقل من المسار المطلوب؛ زد عدد المتابعات الفعلية ولا تؤجل التحصيل.",
        "هناك فجوة عن الهدف؛ ركز على العملاء المتوقفين والطلبات غير المكتملة.",
        "اليومية تحتاج نشاطًا أعلى؛ حوّل الزيارات إلى طلب أو حجز أو موعد واضح.",
        "لا تترك فرصة بلا نتيجة مسجلة؛ تابع العروض السابقة قبل بدء زيارات جديدة.",
        "التحصيل منخفض؛ راجع الديون المستحقة وابدأ بالأرصدة الأعلى قابلية للسداد.",
        "الحجوزات ضعيفة؛ اعرض تثبيت الكمية للعملاء المترددين قبل نفاد المخزون.",
        "صافي النشاط دون المتوقع؛ راجع المرتجعات وأسباب فقد المبيعات اليوم.",
        "عدد العمليات لا يكفي للوصول للهدف؛ وسع قاعدة التواصل في منطقتك.",
        "تأخر الهدف يتطلب خطة يومية رقمية: زيارات، تحصيلات وحجوزات محددة.",
        "اليوم يحتاج تصحيحًا سريعًا؛ اختر العملاء الأقرب للشراء وتابعهم أولًا."
    };

    public static (string Title, string Message, string Level) Create(AgentClosingDetails x)
    {
        // A TargetYear or TargetMonth of zero or less falls back to the closing date's own year or
        // month.
        var daysInMonth = DateTime.DaysInMonth(x.TargetYear > 0 ? x.TargetYear : x.Date.Year, x.TargetMonth > 0 ? x.TargetMonth : x.Date.Month);
        var elapsedDays = Math.Clamp(x.Date.Day, 1, daysInMonth);
        var remainingDays = Math.Max(0, daysInMonth - elapsedDays);
        // This is the amount expected by now if the target were spread evenly over the month. For
        // example a 30000 target on day 10 of a 30-day month gives 10000.
        var tempo = x.MonthlyTarget <= 0 ? 0m : x.MonthlyTarget * elapsedDays / daysInMonth;
        // On the last day no days remain, so the whole remaining target is the daily need.
        // Otherwise, for example, 20000 left over 20 days gives 1000 per day.
        var dailyNeed = remainingDays == 0 ? x.TargetRemaining : x.TargetRemaining / remainingDays;
        // Credit sales are excluded, so a day with only credit sales counts as no activity.
        var activity = x.CashSales + x.Reservations + x.NetReceipts;
        var index = (int)(x.ClosingNo % 10);
        // Order matters: a missing target is checked before achievement, and "no activity"
        // outranks "behind pace".
        if (x.MonthlyTarget <= 0)
            return ("خطة اليوم التالي", Preparation[index] + " لم يُحدد هدف شهري بعد؛ اطلب تحديده لقياس الأداء بدقة.", "neutral");
        if (x.MonthlyAchieved >= x.MonthlyTarget)
            return ("الهدف تحقق — أداء متميز", Encouragement[index], "good");
        if (activity <= 0)
            return ("تنبيه إداري عاجل", Warnings[index] + " لم تسجل اليومية مبيعات نقدية أو حجوزات أو تحصيلًا.", "danger");
        if (x.MonthlyAchieved < tempo)
            return ("تنبيه: الأداء خلف المسار", $"{Warnings[index]} المطلوب لبقية الشهر {dailyNeed:N2} يوميًا.", "warn");
        // Offsetting by 3 pairs each encouragement with a different preparation tip. For example
        // index 8 uses Preparation[1].
        return ("أداء جيد — استعد للخطوة التالية", Encouragement[index] + " " + Preparation[(index + 3) % 10], "good");
    }
}
