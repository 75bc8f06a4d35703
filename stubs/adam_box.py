#!/usr/bin/python3
"""Stand-in for the ADAM relay box: a Modbus TCP server (Debian's python3-pymodbus) with coils
that prints each coil that changes. Usage: /usr/bin/python3 adam_box.py [PORT]"""
import logging
import sys
from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.server import StartTcpServer


class Coils(ModbusSequentialDataBlock):
    def setValues(self, address, values):
        for offset, value in enumerate(values):
            if self.getValues(address + offset)[0] != bool(value):
                print(f"ADAM coil {address + offset} {'ON' if value else 'OFF'}", flush=True)
        super().setValues(address, values)


logging.disable(logging.CRITICAL)  # pymodbus logs each closed connection as an error
port = int(sys.argv[1]) if len(sys.argv) > 1 else 5020
slave = ModbusSlaveContext(co=Coils(0, [False] * 64), zero_mode=True)
print(f"ADAM box stand-in on 127.0.0.1:{port}", flush=True)
StartTcpServer(context=ModbusServerContext(slaves=slave, single=True), address=("127.0.0.1", port))
