#!/usr/bin/env python3
"""Stand-in for the ZALMENO depot server, which can't be had here.

Builds site/ from catalogue.json and paquets/<Id>/ (each package's contents as
plain files), then serves it on 127.0.0.1 with python3 -m http.server:
  - paquets/<Id>.zip, with the game stand-in (stubs/jeu) under the package's
    Executable name when that is an .exe (inside the zip's single folder if it
    has one);
  - its .liste (zip_taille, zip_date in Unix seconds, fichiers with c, t, h) and
    its .fichiers/ copy, for the launcher's light update file by file;
  - the launcher (the built ZalbeLio.exe, its date kept) and catalogue.json with
    each package's Sha256.
A zip is only rewritten when its contents change, so its date (the version of a
package without Version) stays the same from one start to the next.

Build first: dotnet build src && dotnet build stubs/jeu
Usage: python3 stubs/depot/depot.py PORT
"""
import hashlib, io, json, os, shutil, sys, zipfile

ici = os.path.dirname(os.path.abspath(__file__))
racine = os.path.dirname(os.path.dirname(ici))
site = os.path.join(ici, "site")
jeu = os.path.join(racine, "stubs", "jeu", "bin", "Debug", "net48", "jeu.exe")
lanceur = os.path.join(racine, "src", "bin", "Debug", "net48", "ZalbeLio.exe")


def sha256(octets):
    return hashlib.sha256(octets).hexdigest().upper()


def contenu(paquet):
    """(nom dans le zip, octets) de chaque fichier du paquet."""
    dossier = os.path.join(ici, "paquets", paquet["Id"])
    fichiers = []
    for base, dossiers, noms in os.walk(dossier):
        dossiers.sort()
        for nom in sorted(noms):
            chemin = os.path.join(base, nom)
            with open(chemin, "rb") as f:
                fichiers.append((os.path.relpath(chemin, dossier).replace(os.sep, "/"), f.read()))
    exe = paquet.get("Executable") or ""
    if exe.lower().endswith(".exe"):
        entrees = os.listdir(dossier)
        enveloppe = entrees[0] + "/" if len(entrees) == 1 and os.path.isdir(os.path.join(dossier, entrees[0])) else ""
        with open(jeu, "rb") as f:
            fichiers.append((enveloppe + exe, f.read()))
    return fichiers


def construire(paquet):
    fichiers = contenu(paquet)
    tampon = io.BytesIO()
    with zipfile.ZipFile(tampon, "w", zipfile.ZIP_DEFLATED) as z:
        for nom, octets in fichiers:
            z.writestr(zipfile.ZipInfo(nom, (2020, 1, 1, 0, 0, 0)), octets, zipfile.ZIP_DEFLATED)
    octets = tampon.getvalue()
    zip_ = os.path.join(site, paquet["Url"])
    os.makedirs(os.path.dirname(zip_), exist_ok=True)
    if not os.path.exists(zip_) or open(zip_, "rb").read() != octets:
        with open(zip_, "wb") as f:
            f.write(octets)
    copie = zip_ + ".fichiers"
    shutil.rmtree(copie, ignore_errors=True)
    for nom, donnees in fichiers:
        chemin = os.path.join(copie, *nom.split("/"))
        os.makedirs(os.path.dirname(chemin), exist_ok=True)
        with open(chemin, "wb") as f:
            f.write(donnees)
    liste = {
        "zip_taille": len(octets),
        "zip_date": int(os.stat(zip_).st_mtime),
        "fichiers": [{"c": nom, "t": len(d), "h": sha256(d)} for nom, d in fichiers],
    }
    with open(zip_ + ".liste", "w", encoding="utf-8") as f:
        json.dump(liste, f)
    paquet["Sha256"] = sha256(octets)


def main():
    if len(sys.argv) != 2:
        sys.exit(__doc__)
    for exe in (jeu, lanceur):
        if not os.path.exists(exe):
            sys.exit("Missing " + exe + ": dotnet build src && dotnet build stubs/jeu")
    with open(os.path.join(ici, "catalogue.json"), encoding="utf-8") as f:
        catalogue = json.load(f)
    os.makedirs(site, exist_ok=True)
    for paquet in catalogue["Paquets"]:
        if paquet.get("Url"):
            construire(paquet)
    if catalogue.get("Lanceur"):
        shutil.copy2(lanceur, os.path.join(site, catalogue["Lanceur"]))
    with open(os.path.join(site, "catalogue.json"), "w", encoding="utf-8") as f:
        json.dump(catalogue, f, ensure_ascii=False, indent=2)
    print("Depot: http://127.0.0.1:%s/catalogue.json" % sys.argv[1], flush=True)
    os.execvp(sys.executable, [sys.executable, "-m", "http.server", sys.argv[1], "--bind", "127.0.0.1", "--directory", site])


main()
