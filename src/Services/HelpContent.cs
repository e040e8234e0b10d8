/*
 * Holds the fixed text of the in-app help as one static, read-only list of topics. Each topic is
 * built from a title, an introduction and a list of entries. Each entry pairs a short heading with
 * its explanation; in the shortcut topic, the heading is a key combination instead. All strings
 * are Danish literals written inline, so nothing is loaded from files or resources at runtime. The
 * text only describes the editor: nothing here binds keys, runs diagram checks or reads the
 * storage folder it mentions. Its wording therefore has to be kept in step by hand whenever that
 * behaviour changes.
 */
using System.Collections.Generic;

namespace SequenceByRalleLix.Services;

/// <summary>
/// Bruger-hjælpens indhold.
/// </summary>
public static class HelpContent
{
    /// <summary>
    /// The static initializer builds the list once, and every read returns that same instance.
    /// Elements keep the order they are written in here, from the getting-started topic down to the
    /// keyboard shortcuts, so moving a block in this initializer changes the order callers see. The
    /// property has only a getter, so the reference cannot be swapped. Its IReadOnlyList type
    /// offers no Add or Remove.
    /// </summary>
    public static IReadOnlyList<HelpTopic> Topics { get; } = new List<HelpTopic>
    {
        new(
            "Kom i gang",
            "Sequence by RalleLix er et værktøj til at tegne sekvensdiagrammer, når du skal programmere en PLC. Du tegner sekvensen, og programmet holder styr på at trinnene hænger sammen.",
            new List<HelpEntry>
            {
                new("1. Opret et diagram", "Tryk “Nyt sekvensdiagram” på forsiden. Giv det et navn — fx anlægget eller opgaven."),
                new("2. Skriv dine variabler ind", "I panelet til venstre opretter du dine indgange, udgange, timere og mærker. Det er dem du skal bruge ude i diagrammet."),
                new("3. Sæt trinnene ind", "Tryk Ctrl+T for at sætte et trin ind. Står du på et trin i forvejen, lander det nye under og kobles automatisk på."),
                new("4. Skriv betingelserne", "Klik på et trin og skriv i “Overgangsbetingelse” hvad der skal være opfyldt, før sekvensen går videre dertil."),
                new("5. Træk udgangene ind", "Træk en variabel fra listen over på et trin. Så bliver den en udgang på trinnet."),
                new("6. Tjek og gem", "Tryk “Tjek diagram” for at få fejl og forglemmelser frem. Gem med Ctrl+S."),
            }),

        new(
            "Trin og forbindelser",
            "Et trin er ikke bare en kasse. Det bærer sin egen betingelse og sine egne udgange, så de følger med når du flytter det.",
            new List<HelpEntry>
            {
                new("Sæt et trin ind", "Ctrl+T, eller vælg “Trin” i værktøjslinjen og klik på tegnefladen."),
                new("Kobl to trin sammen", "Træk et trin op under et andet. Forbindelsen vises stiplet mens du holder musen nede, så du kan se resultatet før du slipper."),
                new("Lav en deling", "Markér et trin og tryk Ctrl+P. Der oprettes et trin ved siden af med samme forgænger — det er sådan to grene ud fra samme trin laves."),
                new("Saml grenene igen", "Markér de trin der skal samles (Shift+klik) og tryk Ctrl+T. Der oprettes ét trin der følger efter dem alle. Knappen “Saml eller-deling” gør det samme."),
                new("Flere forgængere", "Et trin kan følge efter flere trin. Tilføj og fjern dem i egenskabspanelet under trinnets betingelse."),
                new("Initialtrin", "Sæt flueben i “Initialtrin” på det trin sekvensen starter i. Det tegnes med dobbelt ramme."),
                new("Sidste trin i grenen", "Sæt fluebenet, så tegnes en returstreg tilbage til initialtrinnet med sin egen betingelse."),
            }),

        new(
            "Variabler",
            "Variabellisten er dit program set udefra: ind- og udgange, timere og mærker. Alt hvad du bruger i diagrammet, bør stå her.",
            new List<HelpEntry>
            {
                new("Opret en variabel", "Tryk “Ny variabel” nederst i panelet. Giv den navn, type, adresse og gerne en kommentar."),
                new("Træk den ind i diagrammet", "Slip den på et trin, så bliver den en udgang. Slip den på en betingelse, så føjes den til med AND. Slip den på tom flade, så bliver den en fritstående blok."),
                new("Se kommentaren igen", "Hold musen over en betingelse ude i diagrammet, så vises navn, adresse og kommentar for de variabler der indgår i den."),
                new("Omdøb en variabel", "Retter du navnet i listen, rettes det automatisk overalt i diagrammet — både i udgange og i betingelser."),
                new("Slet flere på én gang", "Hold Ctrl nede og klik dem du vil af med, eller klik den første og Shift-klik den sidste. Tryk så Delete, eller på “Slet” nederst."),
                new("Navne må være hvad som helst", "Du kan kalde dine indgange “1”, “2”, “3” eller “S1_Start”. Programmet genkender dem uanset hvad."),
            }),

        new(
            "Betingelser",
            "En betingelse er den tekst der afgør hvornår sekvensen går videre. Du skriver den frit, så du kan bruge det sprog I bruger i undervisningen.",
            new List<HelpEntry>
            {
                new("Skriv den", "Markér trinnet og skriv i feltet “Overgangsbetingelse” i egenskabspanelet."),
                new("Byg den af variabler", "Træk variabler direkte over på betingelsesteksten ude i diagrammet. De føjes til med AND."),
                new("Tre slags betingelser", "Overgangsbetingelsen ind til trinnet, betingelsen på returstregen, og betingelsen over et spring. Alle tre kan man trække variabler over på."),
                new("Skriv som I plejer", "AND, OR og NOT genkendes, men du bestemmer selv formen. Teksten kommer uændret med i eksporten."),
            }),

        new(
            "Funktioner",
            "Knappen “Funktioner” samler færdige sekvensmønstre, så et helt mønster kan sættes op på én gang i stedet for streg for streg.",
            new List<HelpEntry>
            {
                new("Indsæt spring", "Markér det trin springet skal udgå fra, og vælg “Indsæt spring”. Springet hænges på som en gren for sig, med sin egen betingelse på bjælken over."),
                new("Skriv hvor det går hen", "I egenskabspanelet skriver du nummeret på det trin sekvensen fortsætter ved. Det står under pilen som Jump(0), så man kan læse målet direkte på tegningen."),
                new("Hvorfor et spring og ikke en streg", "En lang streg tværs over tegningen gør den ulæselig. Springet med måltrinnet skrevet ved pilen er også sådan det noteres i IEC 60848."),
                new("Den gamle reset-funktion", "En nulstilling var et spring der altid gik til initialtrinnet. Gamle diagrammer laves om til spring ved åbning, så intet går tabt — og nu kan du selv vælge målet."),
            }),

        new(
            "Tjek diagram",
            "Gennemgangen finder de fejl der reelt bliver lavet. Et korrekt diagram giver ingen advarsler.",
            new List<HelpEntry>
            {
                new("Fejl", "Sekvensen kan ikke fungere: intet eller flere initialtrin, trin der ikke kan nås, eller forbindelser der går i ring."),
                new("Advarsler", "Næsten altid en forglemmelse: manglende betingelse, to trin med samme nummer, eller en gren der ender blindt."),
                new("Bemærkninger", "Værd at vide: variabler du ikke bruger, eller en udgang der ikke står i variabellisten — typisk en tastefejl."),
                new("Hop hen til fejlen", "Tryk “Vis” ud for et fund, så markeres trinnet og tegnefladen ruller derhen."),
            }),

        new(
            "Udseende og oprydning",
            "Du bestemmer hvordan diagrammet ser ud, og programmet kan holde det ryddeligt for dig.",
            new List<HelpEntry>
            {
                new("Ryd op", "Placerer trinnene efter hvordan de er koblet sammen: én række pr. niveau, grene ved siden af hinanden, og altid nok luft til aktionsblokkene."),
                new("Hold ryddet", "Gør det automatisk ved hver ændring. Trin hopper på plads når du slipper dem — slå det fra hvis du vil placere frit."),
                new("Udseende", "Vælg trinnets fyld- og kantfarve, skrifttype og skriftstørrelse. Forhåndsvisningen bruger de samme tegneskabeloner som tegnefladen."),
                new("Zoom og flyt", "Ctrl+musehjul zoomer. Ctrl+venstre museknap trækker tegnefladen rundt."),
            }),

        new(
            "Gem og del",
            "Diagrammerne ligger på din egen maskine og kan sendes videre som filer.",
            new List<HelpEntry>
            {
                new("Hvor de ligger", "%AppData%\\RalleLix\\Sequence\\Diagrammer. Ét diagram er én .hmseq-fil."),
                new("Mapper", "Opret mapper på forsiden og træk diagrammer ind i dem. Sletter du en mappe, flyttes diagrammerne tilbage til oversigten — de slettes aldrig."),
                new("Slet flere diagrammer", "Sæt flueben øverst på de kort du vil af med — feltet dukker op når musen er over kortet — eller Ctrl-klik dem. Nederst kommer en linje hvor du kan markere alle, rydde markeringen eller slette dem samlet."),
                new("Eksportér PNG", "Billede af diagrammet, beskåret til indholdet, med logoet nederst til højre."),
                new("Eksportér PDF", "Diagrammet på side 1 og variabellisten på de følgende sider, i tryk-kvalitet."),
                new("Del med andre", "Send .hmseq-filen. Modtageren åbner den med “Åbn fra fil…” på forsiden."),
            }),

        new(
            "Tastaturgenveje",
            "Genvejene virker når fokus er på tegnefladen. Står markøren i et tekstfelt, virker Ctrl+Z på teksten i feltet, som man er vant til.",
            new List<HelpEntry>
            {
                new("Ctrl+T", "Sæt et trin ind. Er flere trin markeret, samles de i ét nyt trin"),
                new("Ctrl+P", "Ny gren ved siden af det markerede trin"),
                new("Ctrl+Z", "Fortryd"),
                new("Ctrl+Y  eller  Ctrl+Shift+Z", "Gentag"),
                new("Ctrl+S", "Gem"),
                new("Ctrl+D", "Dublér det markerede"),
                new("Ctrl+A", "Markér alt"),
                new("Delete", "Slet det markerede"),
                new("Shift+klik", "Markér flere elementer"),
                new("Ctrl+venstre museknap", "Træk tegnefladen rundt"),
                new("Ctrl+musehjul", "Zoom"),
                new("1 – 5", "Vælg værktøj"),
                new("Piletaster", "Flyt det markerede"),
                new("Esc", "Tilbage til Vælg-værktøjet"),
                new("F1", "Åbn denne hjælp"),
            }),
    };
}
