using System.Globalization;
using System.Security.Cryptography;
using FinTs.Protocol;
using FinTs.Security.PinTan;

namespace FinTsBank;

/// <summary>
/// Answers FinTS 3.0 PIN/TAN messages from the bank's state: dialog initialisation and
/// synchronisation, PIN and TAN checks, balances, statements, depot, payee verification and credit
/// transfers. One lock serialises all dialogs, so the state needs no further guarding.
/// </summary>
public sealed class FinTsBankEngine(BankState state, Action<string> console)
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, DialogState> _dialogs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, VopCheck> _vopChecks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _instantOrders = new(StringComparer.Ordinal);
    private long _bookingSequence = 1_000;

    public BankState State { get; } = state;

    /// <summary>Handles one decoded transport message and returns the encoded reply.</summary>
    public byte[] Handle(ReadOnlyMemory<byte> message)
    {
        lock (_gate)
        {
            FinTsDecodedMessage outer;
            IReadOnlyList<FinTsParsedSegment> business;
            Signature signature;
            try
            {
                outer = FinTsMessageDecoder.Decode(message);
                business = FinTsPinTanEnvelopeDecoder.Decode(message).BusinessSegments;
                signature = ReadSignature(outer);
            }
            catch (Exception exception) when (exception is FinTsSyntaxException or ArgumentException or InvalidOperationException)
            {
                var reply = new BankReply();
                reply.Global("9010", "Nachricht nicht verarbeitbar: " + exception.Message);
                reply.Global("9800", "Dialog abgebrochen.");
                return Wrap("0", 1, null, null, reply);
            }

            var header = outer.Header;
            var answer = new BankReply();
            // Dialogs left open by a client end after 15 minutes without a message, as at a real bank.
            foreach (var idle in _dialogs.Values.Where(item => item.LastUsed < DateTime.UtcNow.AddMinutes(-15)).ToArray())
                _dialogs.Remove(idle.Id);
            string dialogId;
            DialogState? dialog;
            if (header.DialogId == "0")
            {
                dialogId = NewId("D", 12);
                dialog = StartDialog(dialogId, header, signature, business, answer);
            }
            else
            {
                dialogId = header.DialogId;
                dialog = ContinueDialog(header, signature, business, answer);
            }

            if (answer.HasErrors && dialog is not null && dialog.EndOnError)
            {
                _dialogs.Remove(dialog.Id);
                answer.Global("9050", "Die Nachricht enthält Fehler.");
                answer.Global("9800", "Dialog abgebrochen.");
            }
            return Wrap(dialogId, header.MessageNumber, header, signature, answer);
        }
    }

    private DialogState? StartDialog(string dialogId, FinTsMessageHeader header, Signature signature,
        IReadOnlyList<FinTsParsedSegment> business, BankReply reply)
    {
        var idn = business.FirstOrDefault(segment => segment.Header.Code.Value == "HKIDN");
        var vvb = business.FirstOrDefault(segment => segment.Header.Code.Value == "HKVVB");
        if (idn is null || vvb is null || header.MessageNumber != 1)
        {
            Abort(reply, "9120", "Dialoginitialisierung mit HKIDN und HKVVB als Nachricht 1 erwartet.");
            return null;
        }

        FinTsIdentification identification;
        FinTsProcessingPreparation preparation;
        try
        {
            identification = FinTsIdentificationCodec.Decode(idn);
            preparation = FinTsProcessingPreparationCodec.Decode(vvb);
        }
        catch (Exception exception) when (exception is FinTsSyntaxException or ArgumentException)
        {
            Abort(reply, "9110", "Unbekannter Aufbau der Dialoginitialisierung: " + exception.Message);
            return null;
        }

        if (identification.BankIdentifier.BankCode != State.BankCode)
        {
            reply.Segment(idn.Header.Number, "9210", $"Kreditinstitut {identification.BankIdentifier.BankCode} wird hier nicht geführt.");
            Abort(reply);
            return null;
        }

        var customer = State.FindCustomer(signature.UserId);
        // An unknown user and a wrong PIN get the same answer, so user IDs cannot be probed.
        if (customer is null || customer.Pin != signature.Pin || customer.EffectiveCustomerId != identification.CustomerId)
        {
            console($"PIN-Prüfung für Benutzer {signature.UserId} fehlgeschlagen.");
            reply.Segment(idn.Header.Number, "9942", "PIN falsch.");
            Abort(reply);
            return null;
        }

        var synchronization = business.FirstOrDefault(segment => segment.Header.Code.Value == "HKSYN");
        var tan = business.FirstOrDefault(segment => segment.Header.Code.Value == "HKTAN");
        var dialog = new DialogState(dialogId, customer, identification.SystemId, signature.SecurityFunction);
        reply.Segment(idn.Header.Number, "0020", "Information fehlerfrei entgegengenommen.");
        if (synchronization is not null)
        {
            var request = FinTsSynchronizationRequestCodec.Decode(synchronization);
            if (request.Mode != FinTsSynchronizationMode.NewSystemId)
            {
                reply.Segment(synchronization.Header.Number, "9210", "Es wird nur die Vergabe einer neuen Kundensystem-ID unterstützt.");
                Abort(reply);
                return null;
            }
            dialog.SystemId = NewId("S", 16);
            dialog.Synchronization = true;
            customer.SystemIds[dialog.SystemId] = false;
            console($"Neue Kundensystem-ID für {customer.UserId} vergeben.");
            reply.Segment(synchronization.Header.Number, "0020", "Auftrag ausgeführt.");
            reply.Data(number => FinTsSynchronizationResponseCodec.Encode(new FinTsSynchronizationResponse(number, 4, dialog.SystemId)));
        }
        else
        {
            if (identification.SystemId == "0")
            {
                reply.Segment(idn.Header.Number, "9391", "Kundensystem-ID fehlt, bitte zuerst synchronisieren.");
                Abort(reply);
                return null;
            }
            if (!BankParameterData.IsTanMethod(signature.SecurityFunction))
            {
                reply.Segment(idn.Header.Number, "9955", $"Sicherheitsverfahren {signature.SecurityFunction} ist für diesen Benutzer nicht zugelassen.");
                Abort(reply);
                return null;
            }
            if (tan is null)
            {
                reply.Segment(idn.Header.Number, "9075", "Starke Kundenauthentifizierung notwendig: HKTAN fehlt.");
                Abort(reply);
                return null;
            }
            // A system ID this bank does not know (issued before a restart) counts as a new device.
            customer.SystemIds.TryAdd(identification.SystemId, false);
        }

        reply.Segment(vvb.Header.Number, "3920", "Zugelassene Zwei-Schritt-Verfahren für den Benutzer.",
            BankParameterData.SmsTanFunction, BankParameterData.AppFunction);
        if (preparation.BankParameterVersion != State.ParameterVersion)
        {
            reply.Segment(vvb.Header.Number, "3050", "BPD nicht mehr aktuell, aktuelle Version enthalten.");
            reply.Data(BankParameterData.Bank(State));
        }
        if (preparation.UserParameterVersion != customer.UserParameterVersion)
        {
            reply.Segment(vvb.Header.Number, "3050", "UPD nicht mehr aktuell, aktuelle Version enthalten.");
            reply.Data(BankParameterData.User(State, customer));
        }

        if (tan is not null && synchronization is null)
        {
            var request = DecodeTan(tan, reply);
            if (request is null)
            {
                Abort(reply);
                return null;
            }
            if (request.Process != FinTsTanProcess.Step4 || request.OrderSegmentCode?.Value != "HKIDN")
            {
                reply.Segment(tan.Header.Number, "9210", "Die Dialoginitialisierung erwartet HKTAN-Prozess 4 für HKIDN.");
                Abort(reply);
                return null;
            }
            if (customer.SystemIds[dialog.SystemId])
            {
                dialog.Authenticated = true;
                Exempt(reply, tan);
            }
            else
            {
                Challenge(dialog, reply, tan, PendingKind.Login, null, "die Anmeldung");
            }
        }
        else
        {
            dialog.Authenticated = true;
        }

        dialog.LastMessageNumber = 1;
        _dialogs[dialogId] = dialog;
        return dialog;
    }

    private DialogState? ContinueDialog(FinTsMessageHeader header, Signature signature, IReadOnlyList<FinTsParsedSegment> business, BankReply reply)
    {
        if (!_dialogs.TryGetValue(header.DialogId, out var dialog))
        {
            Abort(reply, "9800", "Dialog abgebrochen: Dialog-ID unbekannt.");
            return null;
        }
        if (header.MessageNumber != dialog.LastMessageNumber + 1)
        {
            _dialogs.Remove(dialog.Id);
            Abort(reply, "9120", $"Nachrichtennummer {header.MessageNumber} nicht erwartet, erwartet {dialog.LastMessageNumber + 1}.");
            return null;
        }
        if (signature.UserId != dialog.Customer.UserId || signature.Pin != dialog.Customer.Pin)
        {
            _dialogs.Remove(dialog.Id);
            console($"PIN-Prüfung für Benutzer {signature.UserId} fehlgeschlagen.");
            reply.Segment(business.FirstOrDefault()?.Header.Number ?? 1, "9942", "PIN falsch.");
            Abort(reply);
            return null;
        }
        dialog.LastMessageNumber = header.MessageNumber;
        dialog.LastUsed = DateTime.UtcNow;

        var tanSegment = business.FirstOrDefault(segment => segment.Header.Code.Value == "HKTAN");
        var tan = tanSegment is null ? null : DecodeTan(tanSegment, reply);
        if (tanSegment is not null && tan is null) return dialog;

        if (tan is { Process: FinTsTanProcess.Step2 or FinTsTanProcess.Status })
        {
            Complete(dialog, signature, business, tanSegment!, tan, reply);
            return dialog;
        }

        if (business.Any(segment => segment.Header.Code.Value is "HKCCS" or "HKIPZ" or "HKVPA"))
        {
            if (RequireReady(dialog, business, reply)) Payment(dialog, business, tanSegment, tan, reply);
            return dialog;
        }

        foreach (var segment in business)
        {
            switch (segment.Header.Code.Value)
            {
                case "HKEND":
                    EndDialog(dialog, segment, reply);
                    break;
                case "HKTAN":
                    // Balances, statements and the depot need no TAN here (see HIPINS).
                    Exempt(reply, segment);
                    break;
                case "HKSAL" or "HKCAZ" or "HKKAZ" or "HKWPD" or "HKIPS":
                    if (RequireReady(dialog, [segment], reply)) Query(dialog, segment, reply);
                    break;
                default:
                    reply.Segment(segment.Header.Number, "9010", $"Geschäftsvorfall {segment.Header.Code} wird nicht unterstützt.");
                    break;
            }
        }
        return dialog;
    }

    /// <summary>Business orders need an initialised dialog whose login was strongly authenticated.</summary>
    private static bool RequireReady(DialogState dialog, IEnumerable<FinTsParsedSegment> segments, BankReply reply)
    {
        var refusal = dialog.Synchronization
            ? "Im Synchronisierungsdialog sind keine Geschäftsvorfälle zulässig."
            : dialog.Authenticated ? null : "Starke Kundenauthentifizierung für die Anmeldung steht noch aus.";
        if (refusal is null) return true;
        foreach (var segment in segments) reply.Segment(segment.Header.Number, "9075", refusal);
        return false;
    }

    private void EndDialog(DialogState dialog, FinTsParsedSegment segment, BankReply reply)
    {
        var end = FinTsDialogEndCodec.Decode(segment);
        if (end.DialogId != dialog.Id)
        {
            reply.Segment(segment.Header.Number, "9210", "Die Dialog-ID in HKEND passt nicht zum Dialog.");
            return;
        }
        _dialogs.Remove(dialog.Id);
        if (dialog.Pending is { } pending) console($"Auftrag {pending.OrderReference} verworfen: Dialog beendet.");
        reply.Segment(segment.Header.Number, "0100", "Dialog beendet.");
    }

    private void Query(DialogState dialog, FinTsParsedSegment segment, BankReply reply)
    {
        try
        {
            switch (segment.Header.Code.Value)
            {
                case "HKSAL": Balance(dialog, segment, reply); break;
                case "HKCAZ": Statements(dialog, segment, reply, camt: true); break;
                case "HKKAZ": Statements(dialog, segment, reply, camt: false); break;
                case "HKWPD": Portfolio(dialog, segment, reply); break;
                case "HKIPS": InstantStatus(dialog, segment, reply); break;
            }
        }
        catch (Exception exception) when (exception is FinTsSyntaxException or ArgumentException or FormatException)
        {
            reply.Segment(segment.Header.Number, "9110", $"{segment.Header.Code} ist fehlerhaft aufgebaut: {exception.Message}");
        }
    }

    private void Balance(DialogState dialog, FinTsParsedSegment segment, BankReply reply)
    {
        if (segment.Header.Version is < 5 or > 8) throw new FormatException($"HKSAL v{segment.Header.Version} wird nicht unterstützt.");
        var account = FindAccount(dialog, segment.Fields[0], international: segment.Header.Version >= 7, reply, segment);
        if (account is null || account.IsDepot) return;
        var today = DateOnly.FromDateTime(DateTime.Today);
        var booked = account.BalanceOn(today);
        var pending = account.Bookings.Where(booking => booking.Date > today).Sum(booking => booking.Amount);
        reply.Segment(segment.Header.Number, "0020", "Auftrag ausgeführt.");
        reply.Data(number =>
        {
            var builder = new FinTsSegmentBuilder(new SegmentHeader(new SegmentCode("HISAL"), number, segment.Header.Version, segment.Header.Number))
                .AddField(AccountElements(account, international: segment.Header.Version >= 7))
                .AddField(FinTsWireValue.Text(account.ProductName))
                .AddField(FinTsWireValue.Text(account.Currency))
                .AddField(SignedAmount(booked, account.Currency, today));
            if (pending != 0) builder.AddField(SignedAmount(booked + pending, account.Currency, today));
            else builder.AddField(FinTsWireValue.Empty);
            return builder
                .AddField(FinTsWireValue.Empty)
                .AddField(FinTsWireValue.Text(Amount(Math.Max(booked, 0))), FinTsWireValue.Text(account.Currency))
                .AddField(FinTsWireValue.Empty)
                .AddField(FinTsWireValue.Empty)
                .AddField(FinTsWireValue.Text(today.ToString("yyyyMMdd", Invariant)), FinTsWireValue.Text(DateTime.Now.ToString("HHmmss", Invariant)))
                .Build();
        });
    }

    private void Statements(DialogState dialog, FinTsParsedSegment segment, BankReply reply, bool camt)
    {
        // HKCAZ v1: account, formats, all accounts, from, to, maximum, continuation.
        // HKKAZ v5 to v7: account, all accounts, from, to, maximum, continuation.
        if (camt ? segment.Header.Version != 1 : segment.Header.Version is < 5 or > 7)
            throw new FormatException($"{segment.Header.Code} v{segment.Header.Version} wird nicht unterstützt.");
        var account = FindAccount(dialog, segment.Fields[0], international: camt || segment.Header.Version == 7, reply, segment);
        if (account is null || account.IsDepot) return;
        var first = camt ? 3 : 2;
        if (camt && !segment.Fields[1].Elements.Any(element => element.DecodeText() == BankParameterData.CamtFormat))
        {
            reply.Segment(segment.Header.Number, "9210", "Keines der angefragten camt-Formate wird unterstützt.");
            return;
        }
        var from = OptionalDate(segment, first) ?? State.StartDay.AddDays(-365);
        var to = OptionalDate(segment, first + 1) ?? DateOnly.FromDateTime(DateTime.Today);
        var maximum = OptionalText(segment, first + 2) is { } maximumText ? int.Parse(maximumText, Invariant) : int.MaxValue;
        var offset = OptionalText(segment, first + 3) is { } token ? int.Parse(token, Invariant) : 0;
        var bookings = account.BookingsBetween(from, to);
        if (offset < 0 || offset > bookings.Count)
        {
            reply.Segment(segment.Header.Number, "9210", "Aufsetzpunkt ungültig.");
            return;
        }
        if (bookings.Count == 0)
        {
            reply.Segment(segment.Header.Number, "3010", "Keine Umsätze im angegebenen Zeitraum vorhanden.");
            return;
        }
        var pageSize = Math.Min(State.StatementPageSize, maximum);
        var page = bookings.Skip(offset).Take(pageSize).ToArray();
        var pageNumber = offset / Math.Max(pageSize, 1) + 1;
        var next = offset + page.Length;
        if (next < bookings.Count)
            reply.Segment(segment.Header.Number, "3040", "Es liegen weitere Informationen vor.", next.ToString(Invariant));
        else
            reply.Segment(segment.Header.Number, "0020", "Auftrag ausgeführt.");
        var version = segment.Header.Version;
        reply.Data(number => camt
            ? new FinTsSegmentBuilder(new SegmentHeader(new SegmentCode("HICAZ"), number, 1, segment.Header.Number))
                .AddField(AccountElements(account, international: true))
                .AddField(FinTsWireValue.Text(BankParameterData.CamtFormat))
                .AddField(FinTsWireValue.Binary(BankDocuments.Camt052(State, dialog.Customer, account, page, from, to, pageNumber)))
                .Build()
            : new FinTsSegmentBuilder(new SegmentHeader(new SegmentCode("HIKAZ"), number, version, segment.Header.Number))
                .AddField(FinTsWireValue.Binary(BankDocuments.Mt940(State, account, page, from, to, pageNumber)))
                .Build());
    }

    private void Portfolio(DialogState dialog, FinTsParsedSegment segment, BankReply reply)
    {
        if (segment.Header.Version is < 5 or > 6) throw new FormatException($"HKWPD v{segment.Header.Version} wird nicht unterstützt.");
        var depot = FindAccount(dialog, segment.Fields[0], international: false, reply, segment);
        if (depot is null) return;
        if (!depot.IsDepot)
        {
            reply.Segment(segment.Header.Number, "9210", "Das angegebene Konto ist kein Depot.");
            return;
        }
        if (depot.Holdings.Count == 0)
        {
            reply.Segment(segment.Header.Number, "3010", "Keine Depotbestände vorhanden.");
            return;
        }
        reply.Segment(segment.Header.Number, "0020", "Auftrag ausgeführt.");
        var document = BankDocuments.Mt535(State, depot, DateOnly.FromDateTime(DateTime.Today));
        reply.Data(number => new FinTsSegmentBuilder(new SegmentHeader(new SegmentCode("HIWPD"), number, segment.Header.Version, segment.Header.Number))
            .AddField(FinTsWireValue.Binary(document))
            .Build());
    }

    private void InstantStatus(DialogState dialog, FinTsParsedSegment segment, BankReply reply)
    {
        var request = FinTsInstantPaymentStatusRequestCodec.Decode(segment);
        if (!_instantOrders.TryGetValue(request.OrderId, out var owner) || owner != dialog.Customer.UserId)
        {
            reply.Segment(segment.Header.Number, "9210", "Auftrags-ID unbekannt.");
            return;
        }
        reply.Segment(segment.Header.Number, "0020", "Echtzeitüberweisung ausgeführt.");
        reply.Data(number => new FinTsSegmentBuilder(new SegmentHeader(new SegmentCode("HIIPS"), number, 1, segment.Header.Number))
            .AddField(FinTsWireValue.Text(request.OrderId))
            .AddField(FinTsWireValue.Text("ACSC"))
            .Build());
    }

    /// <summary>
    /// A credit transfer (HKCCS) or instant payment (HKIPZ) with HKTAN process 4. With HKVPP the payee
    /// name is verified first; a match goes straight to the TAN challenge (3091), anything else waits
    /// for the customer's confirmation, which arrives as HKVPA with the unchanged order.
    /// </summary>
    private void Payment(DialogState dialog, IReadOnlyList<FinTsParsedSegment> business, FinTsParsedSegment? tanSegment, FinTsTanRequest? tan,
        BankReply reply)
    {
        var paymentSegment = business.FirstOrDefault(segment => segment.Header.Code.Value is "HKCCS" or "HKIPZ");
        var vopSegment = business.FirstOrDefault(segment => segment.Header.Code.Value == "HKVPP");
        var authorizationSegment = business.FirstOrDefault(segment => segment.Header.Code.Value == "HKVPA");
        if (paymentSegment is null || tanSegment is null || tan is not { Process: FinTsTanProcess.Step4 })
        {
            foreach (var segment in business)
                reply.Segment(segment.Header.Number, "9210", "Ein Zahlungsauftrag braucht HKCCS oder HKIPZ zusammen mit HKTAN-Prozess 4.");
            return;
        }
        FinTsSepaCreditTransferRequest request;
        try
        {
            request = FinTsSepaCreditTransferRequestCodec.Decode(paymentSegment);
        }
        catch (FinTsSyntaxException exception)
        {
            reply.Segment(paymentSegment.Header.Number, "9110", exception.Message);
            return;
        }
        var account = request.Account.Iban is { } iban && State.FindAccountByIban(iban) is { } found && found.Customer == dialog.Customer
            ? found.Account
            : null;
        var order = BankDocuments.ReadPain001(request.PainDocument);
        var refusal = account is null ? "Auftraggeberkonto unbekannt."
            : account.IsDepot ? "Von einem Depot sind keine Überweisungen möglich."
            : !request.SepaDescriptor.Contains("pain.001", StringComparison.Ordinal) ? "SEPA-Format wird nicht unterstützt."
            : order is null ? "Der pain.001-Auftrag ist nicht lesbar."
            : BankState.NormalizeIban(order.DebtorIban) != BankState.NormalizeIban(account.Iban!) ? "Das Auftraggeberkonto im pain.001 passt nicht zum Segment."
            : order.Instant != (paymentSegment.Header.Code.Value == "HKIPZ") ? "Die Zahlungsart im pain.001 passt nicht zum Geschäftsvorfall."
            : order.Amount <= 0 || order.Currency != account.Currency ? "Betrag oder Währung ungültig."
            : !BankDocuments.IsValidIban(order.CreditorIban) ? "IBAN des Empfängers ungültig."
            : order.Amount > account.BalanceOn(DateOnly.FromDateTime(DateTime.Today)) ? "Kontodeckung nicht ausreichend."
            : null;
        if (refusal is not null)
        {
            reply.Segment(paymentSegment.Header.Number, "9210", refusal);
            return;
        }
        var payment = new PendingPayment(paymentSegment.Header.Code.Value, account!, order!, request.PainDocument.ToArray());

        if (vopSegment is not null)
        {
            FinTsVopCheckRequest check;
            try
            {
                check = FinTsVopCheckRequestCodec.Decode(vopSegment);
            }
            catch (FinTsSyntaxException exception)
            {
                reply.Segment(vopSegment.Header.Number, "9110", exception.Message);
                return;
            }
            if (!check.SupportedPaymentStatusReportDescriptors.Any(item => item.Contains("pain.002", StringComparison.Ordinal)))
            {
                reply.Segment(vopSegment.Header.Number, "9210", "Kein unterstütztes Format für den Zahlungsstatusbericht angegeben.");
                return;
            }
            var holder = State.FindHolderName(order!.CreditorIban);
            var result = holder is null ? FinTsVopResultCode.NotApplicable : PayeeNameComparer.Compare(order.CreditorName, holder);
            var vopId = RandomNumberGenerator.GetBytes(16);
            var validUntil = DateTime.Now.AddMinutes(30);
            _vopChecks[Convert.ToHexString(vopId)] = new VopCheck(payment, result, validUntil);
            console($"Empfängerüberprüfung für {order.CreditorIban}: \"{order.CreditorName}\" -> {result}.");
            var information = result switch
            {
                FinTsVopResultCode.Match => "Der Name des Zahlungsempfängers stimmt mit dem Kontoinhaber überein.",
                FinTsVopResultCode.CloseMatch => $"Der Name weicht leicht ab; der Kontoinhaber heißt {holder}.",
                FinTsVopResultCode.NoMatch => "Der Name des Zahlungsempfängers stimmt nicht mit dem Kontoinhaber überein.",
                _ => "Für dieses Konto ist keine Empfängerüberprüfung möglich."
            };
            reply.Data(number => FinTsVopCheckResponseCodec.Encode(new FinTsVopCheckResponse(number, vopSegment.Header.Number, vopId,
                new FinTsVopTimestamp(DateOnly.FromDateTime(validUntil), TimeOnly.FromDateTime(validUntil)), null,
                BankParameterData.StatusReportFormat, null,
                new FinTsVopSingleResult(BankState.NormalizeIban(order.CreditorIban), result, result == FinTsVopResultCode.CloseMatch ? holder : null),
                information)));
            if (result == FinTsVopResultCode.Match)
            {
                reply.Segment(vopSegment.Header.Number, "0025", "Keine Namensabweichung.");
                reply.Segment(vopSegment.Header.Number, "3091", "Ausführungsbestätigung nach Namensabgleich nicht erforderlich.");
                Challenge(dialog, reply, tanSegment, PendingKind.Payment, payment, Describe(payment));
            }
            else
            {
                reply.Segment(vopSegment.Header.Number, "3090", "Ergebnis des Namensabgleichs prüfen.");
            }
            return;
        }

        if (authorizationSegment is not null)
        {
            var authorization = DecodeAuthorization(authorizationSegment, payment, reply);
            if (authorization is null) return;
            reply.Segment(authorizationSegment.Header.Number, "0020", "Ausführungsbestätigung nach Namensabgleich erhalten.");
            Challenge(dialog, reply, tanSegment, PendingKind.Payment, payment, Describe(payment));
            return;
        }

        reply.Segment(paymentSegment.Header.Number, "9210", "Für diesen Auftrag ist eine Empfängerüberprüfung (HKVPP) erforderlich.");
    }

    /// <summary>The checked VoP result a HKVPA refers to, if it belongs to exactly this order.</summary>
    private VopCheck? DecodeAuthorization(FinTsParsedSegment segment, PendingPayment payment, BankReply reply)
    {
        FinTsVopAuthorizationRequest authorization;
        try
        {
            authorization = FinTsVopAuthorizationRequestCodec.Decode(segment);
        }
        catch (FinTsSyntaxException exception)
        {
            reply.Segment(segment.Header.Number, "9110", exception.Message);
            return null;
        }
        var key = Convert.ToHexString(authorization.VopId.Span);
        if (!_vopChecks.TryGetValue(key, out var check) || check.ValidUntil < DateTime.Now)
        {
            reply.Segment(segment.Header.Number, "9210", "VoP-ID unbekannt oder abgelaufen.");
            return null;
        }
        if (!check.Payment.Document.AsSpan().SequenceEqual(payment.Document) || check.Payment.Account != payment.Account)
        {
            reply.Segment(segment.Header.Number, "9210", "Der Auftrag weicht vom geprüften Auftrag ab.");
            return null;
        }
        return check;
    }

    /// <summary>HKTAN process 2 (TAN) or S (status of an app approval) for the pending order.</summary>
    private void Complete(DialogState dialog, Signature signature, IReadOnlyList<FinTsParsedSegment> business, FinTsParsedSegment tanSegment,
        FinTsTanRequest tan, BankReply reply)
    {
        var pending = dialog.Pending;
        if (pending is null || pending.OrderReference != tan.OrderReference)
        {
            reply.Segment(tanSegment.Header.Number, "9210", "Auftragsreferenz unbekannt.");
            return;
        }
        var authorizationSegment = business.FirstOrDefault(segment => segment.Header.Code.Value == "HKVPA");
        if (authorizationSegment is not null)
        {
            if (pending.Payment is null || DecodeAuthorization(authorizationSegment, pending.Payment, reply) is null) return;
            reply.Segment(authorizationSegment.Header.Number, "0020", "Ausführungsbestätigung nach Namensabgleich erhalten.");
        }
        foreach (var other in business.Where(segment => segment.Header.Code.Value is not ("HKTAN" or "HKVPA" or "HKCCS" or "HKIPZ")))
            reply.Segment(other.Header.Number, "9210", $"{other.Header.Code} ist zusammen mit einer TAN-Freigabe nicht zulässig.");

        if (tan.Process == FinTsTanProcess.Step2)
        {
            if (pending.Decoupled)
            {
                reply.Segment(tanSegment.Header.Number, "9210", "Dieser Auftrag wird in der Banking-App freigegeben, nicht per TAN.");
                return;
            }
            if (signature.Tan != pending.Tan)
            {
                console($"Falsche TAN für Auftrag {pending.OrderReference}.");
                reply.Segment(tanSegment.Header.Number, "9941", "TAN ungültig.");
                return;
            }
        }
        else
        {
            if (!pending.Decoupled)
            {
                reply.Segment(tanSegment.Header.Number, "9210", "Für diesen Auftrag ist eine TAN einzugeben.");
                return;
            }
            if (!pending.Approved)
            {
                // The first status request finds the approval still open; the app then grants it.
                pending.Approved = true;
                console($"App-Freigabe für {pending.Description} (Auftrag {pending.OrderReference}) erteilt.");
                reply.Segment(tanSegment.Header.Number, "3956", "Starke Kundenauthentifizierung noch ausstehend.");
                reply.RawData(number => Referenced(FinTsTanResponseCodec.Encode(new FinTsTanResponse(number, 7, FinTsTanProcess.Status, null,
                    pending.OrderReference)), tanSegment.Header.Number));
                return;
            }
        }

        dialog.Pending = null;
        reply.RawData(number => Referenced(FinTsTanResponseCodec.Encode(new FinTsTanResponse(number, tan.SegmentVersion, tan.Process, null, pending.OrderReference)), tanSegment.Header.Number));
        if (pending.Kind == PendingKind.Login)
        {
            dialog.Customer.SystemIds[dialog.SystemId] = true;
            dialog.Authenticated = true;
            console($"Anmeldung von {dialog.Customer.UserId} stark authentifiziert.");
            reply.Segment(tanSegment.Header.Number, "0020", "Der Auftrag wurde ausgeführt.");
            return;
        }
        Execute(dialog, pending.Payment!, tanSegment, reply);
    }

    private void Execute(DialogState dialog, PendingPayment payment, FinTsParsedSegment tanSegment, BankReply reply)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var order = payment.Order;
        if (order.Amount > payment.Account.BalanceOn(today))
        {
            reply.Segment(tanSegment.Header.Number, "9210", "Kontodeckung nicht ausreichend.");
            return;
        }
        payment.Account.Bookings.Add(new Booking
        {
            Date = today, Sequence = ++_bookingSequence, Amount = -order.Amount, Counterparty = order.CreditorName,
            CounterpartyIban = BankState.NormalizeIban(order.CreditorIban), Purpose = order.Purpose, EndToEndId = order.EndToEndId
        });
        if (State.FindAccountByIban(order.CreditorIban) is { } target)
        {
            target.Account.Bookings.Add(new Booking
            {
                Date = today, Sequence = ++_bookingSequence, Amount = order.Amount, Counterparty = dialog.Customer.Name,
                CounterpartyIban = payment.Account.Iban, Purpose = order.Purpose, EndToEndId = order.EndToEndId
            });
        }
        console($"{Describe(payment)} ausgeführt; neuer Saldo {Amount(payment.Account.BalanceOn(today))} {payment.Account.Currency}.");
        if (payment.Code == "HKIPZ")
        {
            var orderId = NewId("IP", 14);
            _instantOrders[orderId] = dialog.Customer.UserId;
            // The instant payment is settled at once; its final status is reported through HKIPS.
            reply.Segment(tanSegment.Header.Number, "3045", "Echtzeitüberweisung angenommen, Status mit HKIPS abfragen.");
            reply.Data(number => new FinTsSegmentBuilder(new SegmentHeader(new SegmentCode("HIIPZ"), number, 1, tanSegment.Header.Number))
                .AddField(FinTsWireValue.Text(orderId))
                .Build());
        }
        else
        {
            reply.Segment(tanSegment.Header.Number, "0020", "Überweisung ausgeführt.");
        }
    }

    /// <summary>Opens a strong authentication for the order: a TAN sent "by SMS" (printed here) or an app approval.</summary>
    private void Challenge(DialogState dialog, BankReply reply, FinTsParsedSegment tanSegment, PendingKind kind, PendingPayment? payment, string description)
    {
        var decoupled = BankParameterData.IsDecoupled(dialog.SecurityFunction);
        var pending = new PendingAuthorization(NewId("A", 16), kind, decoupled, payment, description);
        if (dialog.Pending is { } replaced) console($"Auftrag {replaced.OrderReference} durch neuen Auftrag ersetzt.");
        dialog.Pending = pending;
        string challenge;
        if (decoupled)
        {
            challenge = $"Bitte geben Sie {description} in Ihrer Banking-App frei.";
            console($"App-Freigabe für {description} angefordert (Auftrag {pending.OrderReference}, Benutzer {dialog.Customer.UserId}).");
            reply.Segment(tanSegment.Header.Number, "3955", "Sicherheitsfreigabe erfolgt über einen anderen Kanal.");
        }
        else
        {
            pending.Tan = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", Invariant);
            challenge = $"Bitte geben Sie die TAN aus der SMS für {description} ein.";
            console($"SMS an {dialog.Customer.Name}: TAN {pending.Tan} für {description} (Auftrag {pending.OrderReference}).");
            reply.Segment(tanSegment.Header.Number, "0030", "Auftrag empfangen - Sicherheitsfreigabe erforderlich.");
        }
        var version = tanSegment.Header.Version;
        reply.RawData(number => Referenced(FinTsTanResponseCodec.Encode(new FinTsTanResponse(number, version, FinTsTanProcess.Step4, null,
            pending.OrderReference, challenge, null, null, decoupled ? null : "SMS")), tanSegment.Header.Number));
    }

    private static void Exempt(BankReply reply, FinTsParsedSegment tanSegment)
    {
        reply.Segment(tanSegment.Header.Number, "3076", "Starke Kundenauthentifizierung nicht notwendig.");
        var version = tanSegment.Header.Version;
        reply.RawData(number => Referenced(FinTsTanResponseCodec.Encode(new FinTsTanResponse(number, version, FinTsTanProcess.Step4, null, "noref")),
            tanSegment.Header.Number));
    }

    private static FinTsTanRequest? DecodeTan(FinTsParsedSegment segment, BankReply reply)
    {
        try
        {
            return FinTsTanRequestCodec.Decode(segment);
        }
        catch (Exception exception) when (exception is FinTsSyntaxException or ArgumentException)
        {
            reply.Segment(segment.Header.Number, "9110", "HKTAN ist fehlerhaft aufgebaut: " + exception.Message);
            return null;
        }
    }

    /// <summary>Finds the customer's account from a national (account number) or international (IBAN) account group.</summary>
    private static BankAccount? FindAccount(DialogState dialog, FinTsDataElementGroup field, bool international, BankReply reply, FinTsParsedSegment segment)
    {
        var elements = field.Elements.Select(element => element.IsEmpty ? null : element.DecodeText()).ToArray();
        var iban = international ? elements.ElementAtOrDefault(0) : null;
        var number = international ? elements.ElementAtOrDefault(2) : elements.ElementAtOrDefault(0);
        var account = dialog.Customer.Accounts.FirstOrDefault(item =>
            iban is not null ? item.Iban is not null && BankState.NormalizeIban(item.Iban) == BankState.NormalizeIban(iban)
                : number is not null && item.Number.TrimStart('0') == number.TrimStart('0'));
        if (account is null) reply.Segment(segment.Header.Number, "9210", "Konto unbekannt oder für diesen Benutzer nicht freigegeben.");
        return account;
    }

    private FinTsWireValue[] AccountElements(BankAccount account, bool international)
    {
        FinTsWireValue[] national = [FinTsWireValue.Text(account.Number), FinTsWireValue.Empty, FinTsWireValue.Text("280"), FinTsWireValue.Text(State.BankCode)];
        return international && account.Iban is not null
            ? [FinTsWireValue.Text(account.Iban), FinTsWireValue.Text(State.Bic), .. national]
            : national;
    }

    private static FinTsWireValue[] SignedAmount(decimal amount, string currency, DateOnly day) =>
    [
        FinTsWireValue.Text(amount < 0 ? "D" : "C"), FinTsWireValue.Text(Amount(Math.Abs(amount))), FinTsWireValue.Text(currency),
        FinTsWireValue.Text(day.ToString("yyyyMMdd", Invariant))
    ];

    private static string Amount(decimal value) => value.ToString("0.00", Invariant).Replace('.', ',');

    private static DateOnly? OptionalDate(FinTsParsedSegment segment, int index) =>
        OptionalText(segment, index) is { } text ? DateOnly.ParseExact(text, "yyyyMMdd", Invariant) : null;

    private static string? OptionalText(FinTsParsedSegment segment, int index) =>
        index < segment.Fields.Count && !segment.Fields[index].Elements[0].IsEmpty ? segment.Fields[index].Elements[0].DecodeText() : null;

    /// <summary>Adds the number of the answered request segment to an encoded segment header (HITAN:5:7 becomes HITAN:5:7:4).</summary>
    private static ReadOnlyMemory<byte> Referenced(FinTsEncodedSegment segment, int reference)
    {
        var bytes = segment.Bytes.Span;
        var end = bytes.IndexOfAny((byte)'+', (byte)'\'');
        return bytes[..end].ToArray().Concat(System.Text.Encoding.ASCII.GetBytes(":" + reference.ToString(Invariant))).Concat(bytes[end..].ToArray()).ToArray();
    }

    private static string Describe(PendingPayment payment) =>
        $"{(payment.Code == "HKIPZ" ? "Echtzeitüberweisung" : "Überweisung")} über {Amount(payment.Order.Amount)} {payment.Order.Currency} an {payment.Order.CreditorName}";

    private static void Abort(BankReply reply, string? code = null, string? text = null)
    {
        if (code is not null) reply.Global(code, text!);
        reply.Global("9050", "Die Nachricht enthält Fehler.");
        reply.Global("9800", "Dialog abgebrochen.");
    }

    private static string NewId(string prefix, int length) =>
        prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(length))[..(length - prefix.Length)];

    private byte[] Wrap(string dialogId, int messageNumber, FinTsMessageHeader? request, Signature? signature, BankReply reply)
    {
        var now = DateTime.Now;
        var context = new FinTsPinTanSecurityContext("280", State.BankCode, signature?.UserId is { Length: > 0 } user ? user : "0",
            signature?.SystemId is { Length: > 0 } system ? system : "0", "998", 0, NewId("R", 14),
            DateOnly.FromDateTime(now), TimeOnly.FromDateTime(now));
        var reference = request is null ? null : new FinTsMessageReference(request.DialogId, request.MessageNumber);
        return new FinTsMessageBuilder(dialogId, messageNumber, 300, reference)
            .AddSegment(FinTsPinTanSecuritySegmentCodec.EncodeEncryptionHeader(2, context))
            .AddSegment(FinTsPinTanSecuritySegmentCodec.EncodeEncryptionData(3, reply.Encode()))
            .Build().Bytes.ToArray();
    }

    /// <summary>Reads the signer, system ID, PIN and TAN from HNSHK/HNSHA inside HNVSD.</summary>
    private static Signature ReadSignature(FinTsDecodedMessage outer)
    {
        var data = outer.Body.Single(segment => segment.Header.Code.Value == "HNVSD");
        var inner = FinTsFrameReader.Read(FinTsPinTanSecuritySegmentCodec.DecodeEncryptionData(data).Span)
            .Select(FinTsElementReader.Read).ToArray();
        var head = inner.FirstOrDefault(segment => segment.Header.Code.Value == "HNSHK")
            ?? throw new FinTsSyntaxException("HNSHK fehlt", data.Offset);
        var trailer = inner.LastOrDefault(segment => segment.Header.Code.Value == "HNSHA")
            ?? throw new FinTsSyntaxException("HNSHA fehlt", data.Offset);
        string Text(FinTsDataElementGroup field, int index) =>
            index < field.Elements.Count && !field.Elements[index].IsEmpty ? field.Elements[index].DecodeText() : "";
        if (head.Fields.Count < 11 || trailer.Fields.Count < 3)
            throw new FinTsSyntaxException("Signaturkopf oder -abschluss unvollständig", head.Offset);
        return new Signature(Text(head.Fields[1], 0), Text(head.Fields[10], 2), Text(head.Fields[5], 2),
            Text(trailer.Fields[2], 0), Text(trailer.Fields[2], 1));
    }

    private sealed record Signature(string SecurityFunction, string UserId, string SystemId, string Pin, string Tan);

    private sealed class DialogState(string id, BankCustomer customer, string systemId, string securityFunction)
    {
        public string Id { get; } = id;
        public BankCustomer Customer { get; } = customer;
        public string SystemId { get; set; } = systemId;
        public string SecurityFunction { get; } = securityFunction;
        public bool Synchronization { get; set; }
        public bool Authenticated { get; set; }
        public int LastMessageNumber { get; set; }
        public DateTime LastUsed { get; set; } = DateTime.UtcNow;
        public PendingAuthorization? Pending { get; set; }
        /// <summary>Once set up, a dialog survives refused orders; only the refused order fails.</summary>
        public bool EndOnError => false;
    }

    private enum PendingKind { Login, Payment }

    private sealed class PendingAuthorization(string orderReference, PendingKind kind, bool decoupled, PendingPayment? payment, string description)
    {
        public string OrderReference { get; } = orderReference;
        public PendingKind Kind { get; } = kind;
        public bool Decoupled { get; } = decoupled;
        public PendingPayment? Payment { get; } = payment;
        public string Description { get; } = description;
        public string? Tan { get; set; }
        public bool Approved { get; set; }
    }

    private sealed record PendingPayment(string Code, BankAccount Account, PaymentOrder Order, byte[] Document);

    private sealed record VopCheck(PendingPayment Payment, FinTsVopResultCode Result, DateTime ValidUntil);
}
