#!/usr/bin/env python3
# Sustituye al ESC real (firmware 5.02) conectado por USB: un pseudoterminal enlazado como COMn
# en la carpeta actual, listado en dispositivos.txt, que contesta a las peticiones de EscPort.
import argparse, os, select, signal, struct, sys, tty

FIRMA_MOTOR, LARGO_MOTOR = 0x83D6207A, 457  # Layout502.SizeOf(Motor)
FIRMA_MANDO, LARGO_MANDO = 0xC29AD144, 418  # Layout502.SizeOf(App)
TABLA = "dispositivos.txt"


def crc16(datos):
    # CRC-16/XMODEM, como EscPort.Crc16
    crc = 0
    for b in datos:
        crc ^= b << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021) & 0xFFFF if crc & 0x8000 else (crc << 1) & 0xFFFF
    return crc


def trama(p):
    cab = bytes([2, len(p)]) if len(p) <= 255 else bytes([3]) + struct.pack(">H", len(p))
    return cab + p + struct.pack(">H", crc16(p)) + b"\x03"


def extraer(rx):
    # Igual que EscPort.TryExtract: devuelve un paquete o None; lo incompleto queda en rx.
    while rx:
        if rx[0] == 2:
            if len(rx) < 2: return None
            ini, largo = 2, rx[1]
        elif rx[0] == 3:
            if len(rx) < 3: return None
            ini, largo = 3, (rx[1] << 8) | rx[2]
        else:
            del rx[0]; continue
        if largo == 0 or largo > 4096:
            del rx[0]; continue
        total = ini + largo + 3
        if len(rx) < total: return None
        pay = bytes(rx[ini:ini + largo])
        crc = (rx[ini + largo] << 8) | rx[ini + largo + 1]
        if rx[total - 1] != 3 or crc != crc16(pay):
            del rx[0]; continue
        del rx[:total]
        return pay
    return None


def blob(firma, largo, fichero):
    if fichero:
        with open(fichero, "rb") as f: return f.read()
    return struct.pack(">I", firma) + bytes(largo - 4)


def escribir_tabla(lineas):
    # Se reemplaza de golpe para que el lector nunca vea el fichero a medias.
    with open(TABLA + ".tmp", "w") as f: f.writelines(lineas)
    os.replace(TABLA + ".tmp", TABLA)


def leer_tabla():
    if not os.path.exists(TABLA): return []
    with open(TABLA) as f: return f.readlines()


def main():
    a = argparse.ArgumentParser(description="ESC simulado")
    a.add_argument("--puerto", default="COM7")
    a.add_argument("--firmware", default="5.02", help="major.minor (5.01: no compatible)")
    a.add_argument("--rpm", type=int, default=0)
    a.add_argument("--uuid", default="3C0029001451363138363231", help="24 cifras hex")
    a.add_argument("--motor", help="copia .bin de la configuración del motor al empezar")
    a.add_argument("--mando", help="copia .bin de la configuración del mando al empezar")
    a.add_argument("--voltaje", type=float, default=36.0)
    a.add_argument("--temperatura", type=float, default=25.0)
    a.add_argument("--mudo", action="store_true", help="listado pero nunca contesta")
    o = a.parse_args()

    mayor, menor = (int(x) for x in o.firmware.split("."))
    uuid = bytes.fromhex(o.uuid)
    defecto = blob(FIRMA_MOTOR, LARGO_MOTOR, None)
    conf = {14: blob(FIRMA_MOTOR, LARGO_MOTOR, o.motor), 15: defecto,
            17: blob(FIRMA_MANDO, LARGO_MANDO, o.mando)}

    maestro, esclavo = os.openpty()
    tty.setraw(esclavo)
    # El esclavo queda abierto aquí: si nadie lo tiene abierto, leer del maestro da EIO.
    if os.path.islink(o.puerto): os.remove(o.puerto)
    os.symlink(os.ttyname(esclavo), o.puerto)
    linea = "USB\\VID_0483&PID_5740\\%s\tDispositivo serie USB (%s)\n" % (o.uuid.upper(), o.puerto)
    escribir_tabla(leer_tabla() + [linea])

    def salir(*_): raise SystemExit(0)
    signal.signal(signal.SIGTERM, salir)
    signal.signal(signal.SIGINT, salir)
    print("ESC simulado%s, firmware %s, en %s (%s)" % (" mudo" if o.mudo else "", o.firmware,
          o.puerto, os.ttyname(esclavo)), flush=True)

    rx = bytearray()
    try:
        while True:
            select.select([maestro], [], [])
            rx += os.read(maestro, 4096)
            if o.mudo: rx.clear(); continue
            while (p := extraer(rx)) is not None:
                cmd = p[0]
                if cmd == 0:
                    r = bytes([0, mayor, menor]) + b"simulado\x00" + uuid
                elif cmd == 4:
                    t = int(round(o.temperatura * 10))
                    r = (bytes([4]) + struct.pack(">hh", t, t) + bytes(18)
                         + struct.pack(">ih", o.rpm, int(round(o.voltaje * 10))))
                elif cmd in conf:
                    r = bytes([cmd]) + conf[cmd]
                elif cmd in (13, 16):
                    conf[cmd + 1] = p[1:]
                    r = bytes([cmd])
                else:
                    continue
                os.write(maestro, trama(r))
    finally:
        # Desenchufado: fuera el enlace y la línea de la tabla.
        if os.path.islink(o.puerto): os.remove(o.puerto)
        escribir_tabla([l for l in leer_tabla() if l != linea])


if __name__ == "__main__":
    main()
