#!/usr/bin/env python3
"""Lays out what the stand-ins serve and where the program starts, from stubs/data:

  OUT/www   the stub server's root: the sample data, the config's downloadComponent set to the
            chosen engine, the installer stand-in under each file name in data/installers.txt (padded
            to the size given beside it, for a download that takes a while), and
            the blank placeholder icon as each category's icon (ico/png/cat_<name>.png)
  OUT/work  the program's working directory, with the explorer.exe and control.exe stand-ins

    python3 stubs/layout.py --out DIR --installer installer.exe --opener opener.exe [--engine http|aria2|thunder]
"""
import argparse
import json
import os
import shutil

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "data")
MIRROR = os.path.join("soft.mirror-b.example", "rjgj")


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--out", required=True)
    parser.add_argument("--installer", required=True)
    parser.add_argument("--opener", required=True)
    parser.add_argument("--engine", default="http", choices=["http", "aria2", "thunder"])
    args = parser.parse_args()

    www = os.path.join(args.out, "www")
    work = os.path.join(args.out, "work")
    shutil.rmtree(www, ignore_errors=True)
    shutil.copytree(DATA, www, ignore=shutil.ignore_patterns("installers.txt"))
    os.makedirs(work, exist_ok=True)

    config_path = os.path.join(www, MIRROR, "config.json")
    with open(config_path, encoding="utf-8") as f:
        config = json.load(f)
    config["downloadComponent"] = args.engine
    with open(config_path, "w", encoding="utf-8") as f:
        json.dump(config, f, ensure_ascii=False, indent=1)

    with open(os.path.join(DATA, "installers.txt"), encoding="utf-8") as f:
        for line in f:
            fields = line.split()
            if fields and not fields[0].startswith("#"):
                target = os.path.join(www, fields[0])
                os.makedirs(os.path.dirname(target), exist_ok=True)
                shutil.copyfile(args.installer, target)
                if len(fields) > 1:
                    with open(target, "r+b") as f:
                        f.truncate(int(fields[1]))

    icons = os.path.join(www, MIRROR, "ico")
    os.makedirs(os.path.join(icons, "png"), exist_ok=True)
    for category in config["categories"]:
        shutil.copyfile(os.path.join(icons, "blank.png"), os.path.join(icons, "png", "cat_" + category["name"] + ".png"))

    for name in ("explorer.exe", "control.exe"):
        shutil.copyfile(args.opener, os.path.join(work, name))


if __name__ == "__main__":
    main()
