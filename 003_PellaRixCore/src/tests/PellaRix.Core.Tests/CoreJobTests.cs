using PellaRix.Core.Help;
using PellaRix.Core.Projects;
using PellaRix.Core.Safety;
using PellaRix.Core.Skins;
using PellaRix.Core.Sql;
using PellaRix.Core.Updates;

// Un ejemplo corto por cada trabajo de biblioteca de Core.
namespace PellaRix.Core.Tests;

public sealed class CoreJobTests
{
    [Fact]
    public void The_run_queue_starts_in_order_within_its_limit_and_cancels()
    {
        // A limit of 1 means at most one slot can be Running at a time.
        using var queue = new RunQueue(limit: 1);
        RunSlot first = queue.Enqueue("1", "ventas");
        RunSlot second = queue.Enqueue("2", "compras");
        RunSlot third = queue.Enqueue("3", "stock");

        // The second slot cannot start ahead of the first, even while the limit still has room.
        // Starts follow enqueue order.
        Assert.False(queue.TryStart(second));
        Assert.True(queue.TryStart(first));
        // With the first slot running, the limit is full.
        Assert.False(queue.TryStart(second));

        // A queued slot is marked Cancelled at once.
        Assert.True(queue.CancelById("3"));
        Assert.Equal(RunState.Cancelled, third.State);
        // Cancelling a running slot only signals its token. Its state stays Running until Complete
        // is called.
        Assert.True(queue.CancelById("1"));
        Assert.True(first.Token.IsCancellationRequested);
        Assert.Equal(RunState.Running, first.State);

        // Complete returns the slots that may now start. The third slot was cancelled, so only the
        // second is returned.
        Assert.Equal<RunSlot>([second], queue.Complete(first, RunState.Cancelled));
        Assert.True(queue.TryStart(second));
        Assert.Equal("1 comparación en curso.", queue.Describe());
    }

    [Fact]
    public void An_update_is_offered_only_for_a_newer_published_version()
    {
        var settings = new UpdateSettings(Url: "https://actualizaciones.invalid/version.json");

        // Versions compare by number, not as text: 1.10.0 is newer than 1.4.0.
        Assert.True(UpdateComparer.Decide(settings, "1.4.0", new UpdateInfo("1.10.0")).HasNews);
        Assert.Equal(UpdateCheckStatus.UpToDate, UpdateComparer.Decide(settings, "1.4.0", new UpdateInfo("1.4.0")).Status);
        // A version that cannot be parsed gives Unknown, not an offer.
        Assert.Equal(UpdateCheckStatus.Unknown, UpdateComparer.Decide(settings, "1.4.0", new UpdateInfo("mañana")).Status);
        // Default settings report Disabled even when a higher version is published.
        Assert.Equal(UpdateCheckStatus.Disabled, UpdateComparer.Decide(UpdateSettings.Default, "1.4.0", new UpdateInfo("9.0")).Status);
    }

    [Fact]
    public void Every_skin_keeps_its_text_readable()
    {
        // An unknown id falls back to the default skin.
        Assert.Equal(SkinCatalog.Default, SkinCatalog.ById("no-existe"));
        foreach (SkinDefinition skin in SkinCatalog.All)
        {
            // Skin ids are looked up ignoring case.
            Assert.Same(skin, SkinCatalog.ById(skin.Id.ToUpperInvariant()));
            Assert.True(ColorContrast.MeetsNormalText(skin[SkinToken.Text], skin[SkinToken.Background]), skin.Id);
        }

        // Black on white is the maximum ratio, 21, checked to three decimal places.
        Assert.Equal(21, ColorContrast.Ratio(RgbColor.Parse("#000000"), RgbColor.Parse("#FFFFFF")), 3);
    }

    [Fact]
    public void A_help_topic_opens_its_own_manual_section()
    {
        HelpTopic topic = HelpTopics.For("conexiones");
        string manual = "# Manual\n\n## 3. Conexiones\nGuarde cada servidor.\n### Contraseñas\nCifradas.\n## 4. Explorador\nÁrbol.\n";

        // The heading "## 3. Conexiones" yields the anchor "3-conexiones".
        Assert.Equal(HelpTopics.ManualFile + "#3-conexiones", HelpTopics.ManualLink(topic));
        string section = ManualSection.Extract(manual, topic.Anchor);
        Assert.Contains("Contraseñas", section);
        // A section runs through its subheadings and stops at the next heading of the same level.
        Assert.DoesNotContain("Árbol", section);
        Assert.Same(HelpTopics.General, HelpTopics.For("pantalla-nueva"));
    }

    [Fact]
    public void The_apply_guard_asks_for_the_exact_name_on_production()
    {
        var production = new ApplyRequest("db1", "Ventas", "MariaDB", "app", Steps: 3, DestructiveSteps: 1, IsProduction: true);

        // The name must match exactly, including case.
        Assert.False(ApplyGuard.Accepts(production, "ventas"));
        // Surrounding spaces are ignored.
        Assert.True(ApplyGuard.Accepts(production, " Ventas "));
        Assert.Contains("Ventas", ApplyGuard.MissingConfirmation(production, null));
        // With zero steps there is nothing to confirm, so no question is asked.
        Assert.False(ApplyGuard.CanAsk(production with { Steps = 0 }));
        Assert.False(ApplyGuard.CanAsk(production with { Platform = RuntimePlatform.Android }));
        Assert.True(ApplyGuard.LooksDestructive("-- limpieza\nDROP TABLE t"));
    }

    [Fact]
    public async Task A_large_text_file_is_read_by_line_number()
    {
        string path = Path.GetTempFileName();
        try
        {
            await File.WriteAllLinesAsync(path, Enumerable.Range(1, 250).Select(n => $"línea {n}"));
            using LargeTextFile file = await LargeTextFile.OpenAsync(path);

            Assert.Equal(250, file.LineCount);
            Assert.Equal<string>(["línea 199", "línea 200", "línea 201"], await file.ReadLinesAsync(199, 3));
            // The search ignores case. "línea 250" also contains "línea 25", which gives two hits,
            // fewer than maxResults.
            Assert.Equal<long>([25L, 250L], await file.FindAsync("LÍNEA 25", fromLine: 1, maxResults: 3));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Column_names_are_paired_one_to_one_by_likeness()
    {
        var matches = NameMatcher.Match(["customer_id", "fecha_alta", "igual"], ["CustomerId", "fechaAlta2", "igual", "zzz"]);

        // Identical names ("igual") do not appear in the result, and "zzz" stays unpaired.
        Assert.Equal(["customer_id → CustomerId", "fecha_alta → fechaAlta2"], matches.Select(m => $"{m.Source} → {m.Target}"));
        Assert.True(matches[0].IsConfident);
        // A pairing that only matches after dropping a trailing digit is not confident.
        Assert.False(matches[1].IsConfident);
    }
}
