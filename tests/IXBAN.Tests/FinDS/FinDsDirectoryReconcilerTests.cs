/*
 * Tests the reconciler that merges Bundesbank bank code records with FinTS institute rows and
 * compares the result to the existing directory. It yields one candidate per bank code, with a
 * New, Update, Current, Conflict or Removed status and a mapping kind that records how the PIN/TAN
 * URL was chosen. The helpers build minimal rows that fill only the columns the tests depend on.
 */
using FinDS.Core;

namespace IXBAN.Tests.FinDS;

public class FinDsDirectoryReconcilerTests
{
    // BLZ, Merkmal, Bezeichnung, PLZ, Ort, Kurzbez, PAN, BIC, PZ, DsNr, Änderung, Löschung, Nachfolge-BLZ
    private static BundesbankBankCodeRecord Bundesbank(string blz, string merkmal, string name, string city, string bic, string number = "1")
        => new([blz, merkmal, name, "", city, name, "", bic, "", number, "", "", ""]);

    private static FinTsInstituteRecord FinTs(int row, string blz, string bic, string url)
    {
        // The array is sized to the header count so the record has every column. Only bank code,
        // BIC, name, URL and version (indexes 1, 2, 3, 24 and 25) are filled, and the rest stay
        // empty.
        var values = Enumerable.Repeat(string.Empty, FinTsInstituteColumns.Headers.Count).ToArray();
        values[1] = blz;
        values[2] = bic;
        values[3] = "Institut " + blz;
        values[24] = url;
        values[25] = "FinTS V3.0";
        return new FinTsInstituteRecord(row, values);
    }

    private static FinDsDirectoryRecord Existing(string blz, string bic, string name, string city, string url)
        => new(1, blz, bic, name, name, city, url, "3.0", "active", true);

    [Fact]
    public void Prepare_ClassifiesNewUpdateCurrentConflictAndRemoved()
    {
        BundesbankBankCodeRecord[] source =
        [
            Bundesbank("10000000", "1", "Bank Eins", "Berlin", "EINSDEFFXXX"),
            Bundesbank("20000000", "1", "Bank Zwei", "Köln", "ZWEIDEFFXXX"),
            Bundesbank("30000000", "1", "Bank Drei", "Bonn", "DREIDEFFXXX"),
            Bundesbank("40000000", "1", "Bank Vier", "Kiel", ""),
        ];
        FinTsInstituteRecord[] finTs =
        [
            FinTs(1, "10000000", "EINSDEFFXXX", "https://fints.eins.de/"),
            // Same bank code, two BICs: the Bundesbank BIC picks the URL.
            FinTs(2, "20000000", "ZWEIDEFFXXX", "https://a.zwei.de/fints"),
            FinTs(3, "20000000", "ANDRDEFFXXX", "https://b.zwei.de/fints"),
            // No row for the Bundesbank BIC and two URLs for the bank code: ambiguous.
            FinTs(4, "30000000", "XDREDEFFAAA", "https://a.drei.de/"),
            FinTs(5, "30000000", "XDREDEFFBBB", "https://b.drei.de/"),
            FinTs(6, "40000000", "", "https://vier.de/"),
        ];
        FinDsDirectoryRecord[] existing =
        [
            Existing("10000000", "EINSDEFFXXX", "Bank Eins", "Berlin", "https://FINTS.eins.de/"),
            Existing("20000000", "ZWEIDEFFXXX", "Bank Zwei", "Köln", "https://old.zwei.de/fints"),
            Existing("50000000", "FUENDEFFXXX", "Bank Fünf", "Ulm", "https://fuenf.de/"),
        ];

        var snapshot = FinDsDirectoryReconciler.Prepare(source, finTs, existing);
        var byCode = snapshot.Candidates.ToDictionary(candidate => candidate.ProposedRecord.BankCode);

        Assert.Equal(FinDsDirectoryCandidateStatus.Current, byCode["10000000"].Status);
        Assert.Equal(FinDsDirectoryCandidateStatus.Update, byCode["20000000"].Status);
        // Two FinTS rows share bank code 20000000, and the one whose BIC equals the Bundesbank BIC
        // supplies the URL, replacing the old one.
        Assert.Equal("https://a.zwei.de/fints", byCode["20000000"].ProposedRecord.PinTanUrl);
        Assert.Equal(FinDsDirectoryMappingKind.BankCodeAndBic, byCode["20000000"].MappingKind);
        Assert.Equal(FinDsDirectoryCandidateStatus.Conflict, byCode["30000000"].Status);
        Assert.Equal(FinDsDirectoryMappingKind.Ambiguous, byCode["30000000"].MappingKind);
        // When the bank code has two URLs and neither row has the Bundesbank BIC, no URL is
        // guessed and the candidate is a Conflict.
        Assert.Null(byCode["30000000"].ProposedRecord.PinTanUrl);
        Assert.Equal(FinDsDirectoryCandidateStatus.New, byCode["40000000"].Status);
        // 40000000 has no Bundesbank BIC, so its single FinTS row is matched by bank code alone.
        Assert.Equal(FinDsDirectoryMappingKind.BankCodeOnly, byCode["40000000"].MappingKind);
        Assert.Equal("https://vier.de/", byCode["40000000"].ProposedRecord.PinTanUrl);
        Assert.Equal(FinDsDirectoryCandidateStatus.Removed, byCode["50000000"].Status);
        Assert.Equal("inactive", byCode["50000000"].ProposedRecord.Status);
        // Each status occurs exactly once, so every summary counter is 1.
        Assert.Equal((1, 1, 1, 1, 1), (snapshot.Summary.NewCandidates, snapshot.Summary.UpdateCandidates,
            snapshot.Summary.CurrentCandidates, snapshot.Summary.ConflictCandidates, snapshot.Summary.RemovedCandidates));
    }

    [Fact]
    public void Prepare_BranchRowWithoutBicInheritsPrimaryBicAndMerges_InvalidBankCodeIsDropped()
    {
        BundesbankBankCodeRecord[] source =
        [
            Bundesbank("10000000", "1", "Bank Eins", "Berlin", "EINSDEFFXXX", "1"),
            Bundesbank("10000000", "2", "Bank Eins", "Berlin", "", "2"),
            Bundesbank("1000000", "1", "Kaputt", "Berlin", "KAPUDEFFXXX", "3"),
        ];

        var snapshot = FinDsDirectoryReconciler.Prepare(source, [FinTs(1, "10000000", "EINSDEFFXXX", "https://fints.eins.de/")], []);

        var candidate = Assert.Single(snapshot.Candidates);
        Assert.Equal("EINSDEFFXXX", candidate.ProposedRecord.Bic);
        // The evidence keeps the record number of the primary row, not the branch.
        Assert.Equal("1", candidate.Evidence.BundesbankRecordNumber);
        Assert.True(candidate.ProposedRecord.PreferredForBankCode);
        // Both rows of 10000000 are counted as merged, while the dropped invalid row is not.
        Assert.Equal(2, snapshot.Summary.MergedSourceRecords);
    }
}
