/*
 * Builds repeatable demo bookings for a simulated account over the four years ending at a given
 * date. ResolveProfile maps an account kind and name to a profile. Create then either hands off to
 * the savings or portfolio generator, or runs a month-by-month loop of household and business
 * bookings that it filters by profile afterwards. Each booking takes the same steps: its day is
 * clamped to the month, it is dropped if outside the date range, and its amount comes from Vary
 * and its partner IBAN from CreatePartnerIban. Both are seeded by StableHash, so the same inputs
 * give the same data, and results are sorted by date and then id.
 */
using FinTs.Core;

namespace Finance.Manager;

public static class FmSimulationDemoData
{
    /// <summary>
    /// Both generators build ids from this prefix, the booking date as yyyyMMdd and a key, for
    /// example fm-demo-v1-20240301-salary, so IsDemoTransactionId can recognise generated bookings
    /// by the prefix alone.
    /// </summary>
    public const string TransactionIdPrefix = "fm-demo-v1-";

    /// <summary>
    /// Account kind is checked first, so Savings and Portfolio map directly. Otherwise a name
    /// containing any of the four keywords, ignoring case, gives Business. Only the exact name FM
    /// Simulationskonto gives Combined, and every other name falls back to Household.
    /// </summary>
    internal static FmSimulationDemoProfile ResolveProfile(
        StoredAccountKind kind,
        string name) =>
        kind == StoredAccountKind.Savings
            ? FmSimulationDemoProfile.Savings
            : kind == StoredAccountKind.Portfolio
                ? FmSimulationDemoProfile.Portfolio
                : name.Contains("firma", StringComparison.OrdinalIgnoreCase)
                  || name.Contains("geschäft", StringComparison.OrdinalIgnoreCase)
                  || name.Contains("business", StringComparison.OrdinalIgnoreCase)
                  || name.Contains("unternehmen", StringComparison.OrdinalIgnoreCase)
                    ? FmSimulationDemoProfile.Business
                    : string.Equals(
                          name,
                          "FM Simulationskonto",
                          StringComparison.OrdinalIgnoreCase)
                        ? FmSimulationDemoProfile.Combined
                        : FmSimulationDemoProfile.Household;

    /// <summary>
    /// Without a profile, every household and business booking is returned.
    /// </summary>
    public static FmSimulationDemoDataSet Create(DateOnly throughDate) =>
        Create(throughDate, FmSimulationDemoProfile.Combined);

    public static FmSimulationDemoDataSet Create(
        DateOnly throughDate,
        FmSimulationDemoProfile profile)
    {
        // Covers four years up to and including throughDate: 2024-05-15 gives fromDate 2020-05-16.
        var fromDate = throughDate.AddYears(-4).AddDays(1);
        // Savings and Portfolio use their own generators and skip the household and business loop
        // below.
        if (profile == FmSimulationDemoProfile.Savings)
            return CreateSavingsData(fromDate, throughDate);
        if (profile == FmSimulationDemoProfile.Portfolio)
            return CreatePortfolioData(fromDate, throughDate);

        var transactions = new List<FmSimulationDemoTransaction>();
        // The loop walks first-of-month dates, so the partial first and last months are included;
        // AddTransaction later drops days outside fromDate..throughDate.
        var firstMonth = new DateOnly(fromDate.Year, fromDate.Month, 1);
        var lastMonth = new DateOnly(throughDate.Year, throughDate.Month, 1);

        for (var month = firstMonth; month <= lastMonth; month = month.AddMonths(1))
        {
            // Counts calendar years, not elapsed months. With firstMonth 2020-05, every month of
            // 2021 has years 1, so yearlyIndex is 1.025 and business is 1.035; in 2022 they reach
            // 1.05 and 1.07.
            var years = Math.Max(0, month.Year - firstMonth.Year);
            var yearlyIndex = 1m + years * 0.025m;
            var business = 1m + years * 0.035m;

            // Amounts scaled by the index grow each calendar year. For example, the salary is
            // 3,850 × 1.05 = 4,042.50 in the third calendar year, and Vary then moves it by at
            // most 85 either way.
            AddTransaction(month, 1, "salary", 3_850m * yearlyIndex, 85m,
                true, "Musterwerke GmbH", "Gehalt", "Lohn / Gehalt", "PMNT-RCDT-ESCT");
            AddTransaction(month, 3, "rent-home", 1_420m * yearlyIndex, 0m,
                false, "Hausverwaltung Sonnenhof", "Wohnungsmiete und Nebenkosten",
                "Miete + Nebenkosten", "PMNT-ICDT-ESCT");
            AddTransaction(month, 5, "electricity", 118m * yearlyIndex, 8m,
                false, "Stadtwerke Musterstadt", "Abschlag Strom",
                "Strom", "PMNT-ICDT-DDCT");
            AddTransaction(month, 6, "internet", 49.90m, 0m,
                false, "FiberNet Deutschland", "Internetanschluss",
                "Telefon / Internet", "PMNT-ICDT-DDCT");
            AddTransaction(month, 7, "mobile", 29.99m, 3m,
                false, "Mobilfunk Direkt", "Mobilfunkvertrag",
                "Handy / Mobilfunk", "PMNT-ICDT-DDCT");
            AddTransaction(month, 8, "gym", 39.90m * yearlyIndex, 0m,
                false, "Fit & Aktiv Sportcenter", "Monatsbeitrag Sportcenter",
                "Sport / Fitness", "PMNT-ICDT-DDCT");
            AddTransaction(month, 9, "netflix", 17.99m, 0m,
                false, "Netflix", "Netflix Monatsabo",
                "Streaming-Dienste (Netflix, Spotify, etc.)", "PMNT-ICDT-CCRD");
            AddTransaction(month, 10, "spotify", 10.99m, 0m,
                false, "Spotify", "Spotify Monatsabo",
                "Streaming-Dienste (Netflix, Spotify, etc.)", "PMNT-ICDT-CCRD");
            AddTransaction(month, 11, "microsoft-personal", 10m, 0m,
                false, "Microsoft", "Microsoft 365 Personal",
                "Computer / Software", "PMNT-ICDT-CCRD");
            AddTransaction(month, 12, "insurance-home", 96m * yearlyIndex, 6m,
                false, "Valtero Versicherungen", "Hausratversicherung",
                "Hausratsversicherung", "PMNT-ICDT-DDCT");
            AddTransaction(month, 14, "supermarket-a", 128m, 34m,
                false, "EDEKA Musterstadt", "Lebensmittel und Haushalt",
                "Supermarkt", "PMNT-ICDT-CCRD");
            AddTransaction(month, 25, "supermarket-b", 142m, 42m,
                false, "REWE Markt", "Lebensmittel und Getränke",
                "Supermarkt", "PMNT-ICDT-CCRD");
            AddTransaction(month, 18, "fuel", 82m, 22m,
                false, "Aral Tankstelle", "Tankstellenumsatz",
                "Tanken", "PMNT-ICDT-CCRD");
            AddTransaction(month, 21, "restaurant", 74m, 31m,
                false, "Restaurant Stadtgarten", "Restaurantbesuch",
                "Restaurantbesuche", "PMNT-ICDT-CCRD");
            // The parity of Month + Year alternates this private order from month to month. The
            // office-supplies booking further down uses the opposite test, so each month generates
            // one of the two before the date-range check. March 2024 gives 2027, which is odd, so
            // only office supplies.
            if ((month.Month + month.Year) % 2 == 0)
            {
                AddTransaction(month, 23, "amazon-private", 96m, 55m,
                    false, "Amazon EU", "Amazon Bestellung",
                    "Amazon", "PMNT-ICDT-CCRD");
            }
            // The savings transfer and the ETF plan carry categories outside the business list, so
            // they stay in the Household profile.
            AddTransaction(month, 4, "savings-transfer", 300m, 0m,
                false, "Eigenes Tagesgeldkonto", "Monatliche Sparrate",
                "Umbuchung / Ausgleich", "PMNT-ICDT-ESCT");
            AddTransaction(month, 6, "etf-plan", 250m, 0m,
                false, "Musterbroker Wertpapierabrechnung", "ETF-Sparplan · Muster Weltindex",
                "Sparpläne", "SECU-BUYI-OTHR");
            AddTransaction(month, 24, "credit-card", 175m, 130m,
                false, "Musterkarten Service", "Monatsabrechnung für weitere Kartenzahlungen",
                "Kreditkartenabrechnung", "PMNT-ICDT-DDCT");

            // Quarterly rhythm: stock purchases fall in the middle month of each quarter and
            // dividends in the last.
            if (month.Month is 2 or 5 or 8 or 11)
            {
                AddTransaction(month, 10, "stock-purchase", 1_200m, 600m,
                    false, "Musterbroker Wertpapierabrechnung", "Aktienkauf · Nordstern Energie",
                    "Wertpapierkäufe", "SECU-BUYI-OTHR");
            }
            if (month.Month is 3 or 6 or 9 or 12)
            {
                AddTransaction(month, 20, "dividend", 110m, 75m,
                    true, "Musterbroker Wertpapierabrechnung", "Dividende · Nordstern Energie",
                    "Dividenden", "SECU-DVCA-OTHR");
            }
            // December pays 1,650, while March and July pay 640, each varied by up to 160. It is
            // booked on the 1st next to the salary, and the distinct key keeps the two ids apart.
            if (month.Month is 3 or 7 or 12)
            {
                AddTransaction(
                    month, 1, "salary-bonus",
                    month.Month == 12 ? 1_650m : 640m, 160m,
                    true, "Musterwerke GmbH",
                    month.Month == 12 ? "Jahresbonus" : "Sonderzahlung",
                    "Lohn / Gehalt", "PMNT-RCDT-ESCT");
            }
            if (month.Month is 4 or 9)
            {
                AddTransaction(month, 16, "side-income", 420m, 240m,
                    true, "Atelier am Markt", "Honorar für Nebenauftrag",
                    "Prämie / Provision", "PMNT-RCDT-ESCT");
            }
            if (month.Month == 6)
            {
                AddTransaction(month, 24, "personal-refund", 915m, 310m,
                    true, "Finanzamt Musterstadt", "Einkommensteuererstattung",
                    "Erstattungen (Steuern, Spesen)", "PMNT-RCDT-ESCT");
            }
            if (month.Month is 3 or 7)
            {
                AddTransaction(month, 12, "holiday-flight", 580m, 240m,
                    false, "Musterflug Reisen", "Flugtickets für den Urlaub",
                    "Flug", "PMNT-ICDT-CCRD");
            }
            if (month.Month is 4 or 8)
            {
                AddTransaction(month, 15, "holiday-hotel", 760m, 330m,
                    false, "Hotel Lindenhafen", "Hotelübernachtungen",
                    "Hotel / Unterkunft", "PMNT-ICDT-CCRD");
                AddTransaction(month, 19, "holiday-car", 240m, 105m,
                    false, "Muster Mobil Mietwagen", "Mietwagen am Urlaubsort",
                    "Mietwagen", "PMNT-ICDT-CCRD");
            }
            if (month.Month == 2)
            {
                AddTransaction(month, 9, "car-insurance", 610m, 100m,
                    false, "Valtero Versicherungen", "Jahresbeitrag Kfz-Versicherung",
                    "KFZ-Versicherung", "PMNT-ICDT-DDCT");
            }
            // Pharmacy runs when the remainder is 1 or 2, so in two of every three months;
            // fuel-extra runs only on remainder 1, so it always coincides with a pharmacy month.
            // March 2024: 2027 % 3 = 2, so pharmacy only.
            if ((month.Month + month.Year) % 3 != 0)
            {
                AddTransaction(month, 19, "pharmacy", 38m, 23m,
                    false, "Apotheke am Rathaus", "Medikamente und Rezeptzuzahlung",
                    "Medikamente", "PMNT-ICDT-CCRD");
            }
            if ((month.Month + month.Year) % 3 == 1)
            {
                AddTransaction(month, 27, "fuel-extra", 66m, 22m,
                    false, "Aral Tankstelle", "Tankfüllung nach Wochenendfahrt",
                    "Tanken", "PMNT-ICDT-CCRD");
            }

            // Most bookings from here on are business ones that IsBusinessTransaction matches by
            // category. Amazon-prime and car-service carry household categories and stay in
            // Household. Invoice purposes embed the month, for example Rechnung FM-202403-A.
            AddTransaction(month, 4, "customer-a", 6_450m * business, 620m,
                true, "Nordstern Handel GmbH", $"Rechnung FM-{month:yyyyMM}-A",
                "Selbständige Tätigkeiten", "PMNT-RCDT-ESCT");
            AddTransaction(month, 17, "customer-b", 4_950m * business, 540m,
                true, "Elbwerk Digital AG", $"Rechnung FM-{month:yyyyMM}-B",
                "Selbständige Tätigkeiten", "PMNT-RCDT-ESCT");
            AddTransaction(month, 3, "rent-office", 1_640m * business, 0m,
                false, "Gewerbepark Mitte KG", "Büromiete",
                "Miete", "PMNT-ICDT-ESCT");
            AddTransaction(month, 26, "payroll", 6_250m * business, 160m,
                false, "Lohnabrechnung", "Löhne und Gehälter",
                "Löhne und Gehälter", "PMNT-ICDT-ESCT");
            AddTransaction(month, 27, "social-security", 1_360m * business, 45m,
                false, "Sozialversicherung", "Sozialversicherungsbeiträge",
                "Lohnnebenkosten, Reisekosten", "PMNT-ICDT-ESCT");
            AddTransaction(month, 7, "microsoft-business", 189m, 15m,
                false, "Microsoft Deutschland", "Microsoft 365 Business",
                "IT", "PMNT-ICDT-CCRD");
            AddTransaction(month, 9, "cloud", 245m, 75m,
                false, "Microsoft Azure", "Cloud-Nutzung",
                "IT", "PMNT-ICDT-CCRD");
            AddTransaction(month, 11, "hosting", 79m, 9m,
                false, "Valtero Hosting", "Server, Hosting und Domains",
                "Hosting", "PMNT-ICDT-DDCT");
            AddTransaction(month, 15, "bookkeeping", 365m * business, 30m,
                false, "Kanzlei Klar & Partner", "Lohn- und Finanzbuchhaltung",
                "Buchführungskosten", "PMNT-ICDT-ESCT");
            AddTransaction(month, 20, "advertising", 680m, 190m,
                false, "Google Ads", "Online-Werbung",
                "Werbung", "PMNT-ICDT-CCRD");
            if ((month.Month + month.Year) % 2 != 0)
            {
                AddTransaction(month, 22, "office-supplies", 215m, 80m,
                    false, "Amazon Business", "Bürobedarf und Arbeitsmittel",
                    "Bürobedarf", "PMNT-ICDT-CCRD");
            }
            // Quarter-start months 1, 4, 7 and 10 carry the VAT prepayment, scaled by the business
            // index, plus a business trip.
            if (month.Month is 1 or 4 or 7 or 10)
            {
                AddTransaction(month, 15, "vat", 2_350m * business, 280m,
                    false, "Finanzamt Musterstadt", "Umsatzsteuer-Vorauszahlung",
                    "Umsatzsteuer", "PMNT-ICDT-ESCT");
                AddTransaction(month, 19, "business-travel", 620m, 210m,
                    false, "Deutsche Bahn und Hotel", "Geschäftsreise",
                    "Reisekosten", "PMNT-ICDT-CCRD");
            }
            if (month.Month == 1)
            {
                AddTransaction(month, 16, "amazon-prime", 89.90m, 0m,
                    false, "Amazon Prime", "Jahresbeitrag",
                    "Amazon", "PMNT-ICDT-CCRD");
                AddTransaction(month, 18, "business-insurance", 1_080m * business, 35m,
                    false, "Valtero Gewerbeversicherung", "Betriebshaftpflicht Jahresbeitrag",
                    "Haftpflichtversicherung", "PMNT-ICDT-DDCT");
            }
            // Shares its category with the June personal refund, so IsBusinessTransaction
            // recognises this one by its id suffix instead.
            if (month.Month == 6)
            {
                AddTransaction(month, 28, "tax-refund", 740m, 260m,
                    true, "Finanzamt Musterstadt", "Steuererstattung",
                    "Erstattungen (Steuern, Spesen)", "PMNT-RCDT-ESCT");
            }
            if (month.Month == 11)
            {
                AddTransaction(month, 24, "car-service", 690m, 230m,
                    false, "Autohaus Musterstadt", "Inspektion und Reparatur",
                    "Reparaturen / Wartung", "PMNT-ICDT-CCRD");
            }
        }

        // Household keeps what IsBusinessTransaction rejects and Business keeps the rest, so the
        // two split Combined with no overlap; Savings and Portfolio never reach this point.
        IEnumerable<FmSimulationDemoTransaction> selected = profile switch
        {
            FmSimulationDemoProfile.Household =>
                transactions.Where(item => !IsBusinessTransaction(item)),
            FmSimulationDemoProfile.Business =>
                transactions.Where(IsBusinessTransaction),
            _ => transactions
        };

        // Ordinal ordering by id breaks ties between bookings on the same date, so the array order
        // repeats from run to run.
        return new FmSimulationDemoDataSet(
            fromDate,
            throughDate,
            selected.OrderBy(item => item.Date).ThenBy(item => item.Id, StringComparer.Ordinal).ToArray());

        // Captures transactions, fromDate and throughDate from Create; AddDemoTransaction does the
        // same work with those values passed in.
        void AddTransaction(
            DateOnly month,
            int day,
            string key,
            decimal baseAmount,
            decimal variation,
            bool credit,
            string partner,
            string purpose,
            string category,
            string transactionCode)
        {
            // Clamps the day to the month length, so a day past the month end lands on its last
            // day instead of throwing.
            var date = new DateOnly(
                month.Year,
                month.Month,
                Math.Min(day, DateTime.DaysInMonth(month.Year, month.Month)));
            // Trims the first and last months, which the loop covers whole: with fromDate
            // 2020-05-16, the salary dated 2020-05-01 is dropped.
            if (date < fromDate || date > throughDate) return;
            // Seeding with month and key gives each recurring booking a different but repeatable
            // amount every month.
            var amount = Vary(baseAmount, variation, $"{date:yyyyMM}|{key}");
            transactions.Add(new FmSimulationDemoTransaction(
                $"{TransactionIdPrefix}{date:yyyyMMdd}-{key}",
                date,
                amount,
                credit ? FinTsCreditDebitIndicator.Credit : FinTsCreditDebitIndicator.Debit,
                partner,
                CreatePartnerIban(partner),
                purpose,
                category,
                transactionCode));
        }
    }

    /// <summary>
    /// Ordinal, case-sensitive prefix match against ids built by either generator.
    /// </summary>
    public static bool IsDemoTransactionId(string id) =>
        id.StartsWith(TransactionIdPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Decides by category, except for the tax refund, whose category is shared with a household
    /// refund. Categories are compared exactly, so Miete matches the office rent but not the home
    /// rent's Miete + Nebenkosten.
    /// </summary>
    private static bool IsBusinessTransaction(FmSimulationDemoTransaction item) =>
        item.Id.EndsWith("-tax-refund", StringComparison.Ordinal) ||
        item.Category is "Selbständige Tätigkeiten" or "Miete"
            or "Löhne und Gehälter" or "Buchführungskosten"
            or "Lohnnebenkosten, Reisekosten" or "IT" or "Hosting"
            or "Werbung" or "Umsatzsteuer" or "Reisekosten"
            or "Bürobedarf" or "Haftpflichtversicherung";

    /// <summary>
    /// Monthly deposit on the 2nd, quarterly interest on the 28th and an occasional withdrawal; the
    /// whole-number amounts convert implicitly to decimal.
    /// </summary>
    private static FmSimulationDemoDataSet CreateSavingsData(
        DateOnly fromDate,
        DateOnly throughDate)
    {
        var transactions = new List<FmSimulationDemoTransaction>();
        ForEachMonth(fromDate, throughDate, month =>
        {
            AddDemoTransaction(transactions, fromDate, throughDate, month, 2,
                "savings-deposit", 650, 75, true, "Eigenes Girokonto",
                "Monatliche Sparrate", "Sparen / Rücklagen", "PMNT-RCDT-ESCT");
            if (month.Month is 3 or 6 or 9 or 12)
                AddDemoTransaction(transactions, fromDate, throughDate, month, 28,
                    "savings-interest", 34, 9, true, "FM Testbank",
                    "Habenzinsen", "Zinsen / Kapitalerträge", "CAMT-INTR-CRDT");
            // A withdrawal happens when Year + Month is a multiple of 7, about one month in seven:
            // June 2024 gives 2030.
            if ((month.Year + month.Month) % 7 == 0)
                AddDemoTransaction(transactions, fromDate, throughDate, month, 18,
                    "savings-withdrawal", 900, 250, false, "Eigenes Girokonto",
                    "Entnahme aus Rücklage", "Sparen / Rücklagen", "PMNT-ICDT-ESCT");
        });
        return Result(fromDate, throughDate, transactions);
    }

    /// <summary>
    /// Monthly ETF plan debit, quarterly dividend, a December custody fee and an occasional sale.
    /// </summary>
    private static FmSimulationDemoDataSet CreatePortfolioData(
        DateOnly fromDate,
        DateOnly throughDate)
    {
        var transactions = new List<FmSimulationDemoTransaction>();
        ForEachMonth(fromDate, throughDate, month =>
        {
            AddDemoTransaction(transactions, fromDate, throughDate, month, 5,
                "portfolio-plan", 500, 40, false, "FM Wertpapierabrechnung",
                "ETF-Sparplan", "Wertpapierkauf", "SECU-BUYI-OTHR");
            if (month.Month is 3 or 6 or 9 or 12)
                AddDemoTransaction(transactions, fromDate, throughDate, month, 20,
                    "portfolio-dividend", 125, 45, true, "FM Wertpapierabrechnung",
                    "Ausschüttung und Dividende", "Dividenden / Ausschüttungen", "SECU-DVCA-OTHR");
            if (month.Month == 12)
                AddDemoTransaction(transactions, fromDate, throughDate, month, 22,
                    "portfolio-fee", 69, 8, false, "FM Testbank",
                    "Depotentgelt", "Depotkosten", "CHRG-OTHR-OTHR");
            // A sale happens when Year + Month divides by 11, for example November 2024, which
            // gives 2035.
            if ((month.Year + month.Month) % 11 == 0)
                AddDemoTransaction(transactions, fromDate, throughDate, month, 15,
                    "portfolio-sale", 1_850, 350, true, "FM Wertpapierabrechnung",
                    "Wertpapierverkauf", "Wertpapierverkauf", "SECU-SELL-OTHR");
        });
        return Result(fromDate, throughDate, transactions);
    }

    /// <summary>
    /// Runs action once per first-of-month date, from fromDate's month through throughDate's month,
    /// both included.
    /// </summary>
    private static void ForEachMonth(DateOnly fromDate, DateOnly throughDate, Action<DateOnly> action)
    {
        for (var month = new DateOnly(fromDate.Year, fromDate.Month, 1);
             month <= new DateOnly(throughDate.Year, throughDate.Month, 1);
             month = month.AddMonths(1))
            action(month);
    }

    /// <summary>
    /// Static counterpart of the local AddTransaction in Create, with the list and date bounds
    /// passed in; clamping, range check, id and amount derivation are identical.
    /// </summary>
    private static void AddDemoTransaction(
        List<FmSimulationDemoTransaction> transactions,
        DateOnly fromDate,
        DateOnly throughDate,
        DateOnly month,
        int day,
        string key,
        decimal baseAmount,
        decimal variation,
        bool credit,
        string partner,
        string purpose,
        string category,
        string transactionCode)
    {
        var date = new DateOnly(
            month.Year,
            month.Month,
            Math.Min(day, DateTime.DaysInMonth(month.Year, month.Month)));
        if (date < fromDate || date > throughDate) return;
        transactions.Add(new FmSimulationDemoTransaction(
            $"{TransactionIdPrefix}{date:yyyyMMdd}-{key}",
            date,
            Vary(baseAmount, variation, $"{date:yyyyMM}|{key}"),
            credit ? FinTsCreditDebitIndicator.Credit : FinTsCreditDebitIndicator.Debit,
            partner,
            CreatePartnerIban(partner),
            purpose,
            category,
            transactionCode));
    }

    /// <summary>
    /// Uses the same date-then-ordinal-id ordering that Create applies to its profiles.
    /// </summary>
    private static FmSimulationDemoDataSet Result(
        DateOnly fromDate,
        DateOnly throughDate,
        IEnumerable<FmSimulationDemoTransaction> transactions) =>
        new(fromDate, throughDate, transactions.OrderBy(item => item.Date)
            .ThenBy(item => item.Id, StringComparer.Ordinal).ToArray());

    /// <summary>
    /// The same partner name always yields the same IBAN, so all bookings with one partner share an
    /// account across profiles.
    /// </summary>
    private static string CreatePartnerIban(string partnerName)
    {
        // Deterministic non-real German IBAN.
        var accountNumber = 1_000_000_000L + StableHash(partnerName) % 8_000_000_000L;
        // accountNumber lies between 1,000,000,000 and 5,294,967,295 because the hash never
        // exceeds uint.MaxValue, so it is already ten digits. The BBAN is the simulation bank code
        // followed by that number.
        var bankAndAccount = $"{FmSimulationBank.BankCode}{accountNumber:0000000000}";
        int mod = 0;
        // Mod 97 is taken digit by digit to avoid large numbers. 131400 is DE written as 13 and 14
        // plus two zero check digits, appended after the BBAN as the IBAN check requires.
        foreach (var digit in bankAndAccount + "131400") mod = (mod * 10 + digit - '0') % 97;
        // Gives check digits from 2 to 98, zero-padded to two places; for example, remainder 96
        // yields 02.
        int check = 98 - mod;
        return $"DE{check:00}{bankAndAccount}";
    }

    /// <summary>
    /// Places the amount within baseAmount ± variation and rounds to cents, away from zero on
    /// midpoints.
    /// </summary>
    private static decimal Vary(decimal baseAmount, decimal variation, string key)
    {
        // Zero variation returns the rounded base amount without hashing; for example, 49.90 stays
        // 49.90.
        if (variation == 0m) return decimal.Round(baseAmount, 2, MidpointRounding.AwayFromZero);
        // Hash modulo 10,001 is 0..10,000, so normalized runs from 0.0000 to 1.0000 and centered
        // from -1 to 1. Example: normalized 0.75 gives centered 0.5, and base 128 with variation
        // 34 becomes 145.00.
        var normalized = StableHash(key) % 10_001 / 10_000m;
        var centered = normalized * 2m - 1m;
        return decimal.Round(baseAmount + centered * variation, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Hashes the UTF-16 characters with xor then multiply on a uint. Unlike string.GetHashCode,
    /// which is randomized per process, the result stays the same across runs.
    /// </summary>
    private static uint StableHash(string value)
    {
        // Deliberately non-cryptographic: only for repeatable decorative data.
        uint hash = 2166136261;
        foreach (var character in value)
        {
            hash ^= character;
            hash *= 16777619;
        }
        return hash;
    }
}
